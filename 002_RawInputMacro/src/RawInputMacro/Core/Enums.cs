/*
 * The small choices the model and the window share: how mouse input is captured, which layout the
 * main window uses, and where branch B of an advanced image check may lead.
 */
namespace RawInputMacro.Core;

public enum MouseCaptureMode
{
	Absolute,
	RawRelative,
}

public enum InterfaceLayout
{
	Console,
	Atelier,
	Epuree,
}

public enum BranchBChoice
{
	MacroRequired,
	MacroOptional,
	LinkedInWorkspace,
}
