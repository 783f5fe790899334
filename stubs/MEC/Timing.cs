// Stand-in for MEC, the coroutine library the game ships: the plug-in names its
// namespace (MimicBuilder's usings) and calls none of its members.
namespace MEC
{
    public static class Timing
    {
    }
}
