/*
 * Distinguishes running the program with a console from running it with a GUI.
 */
namespace TorneTor
{
    public enum ExecutionMode
    {
        Console,
        Gui
    }
}
