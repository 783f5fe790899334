/*
 * The style values the themed controls take. ButtonState is the style of an ActionButton (its
 * State) and also names the record and play faces of the main window's buttons;
 * ButtonKind is the UI's colour role of a button, and its collapse and expand faces.
 */
namespace App;

internal enum ButtonState { Standard, Primary, Secondary, Tab, Record, StopRecording, Play, StopPlayback }

internal enum ButtonKind { None, Primary, Accent, Danger, Collapse, Expand }

internal enum LabelStyle { Normal, Muted, Strong, Hint, Title }

internal enum PanelRole { Content, Chrome }
