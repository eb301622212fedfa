using System.Diagnostics;
using TaleWorlds.Library;


namespace PregnancyControl;

public static class Utility
{
    /// <summary>
    /// Shows a message in the game's message log; debug builds only.
    /// </summary>
    [Conditional("DEBUG")]
    public static void DebugDisplayMessage(string message)
    {
        InformationManager.DisplayMessage(new InformationMessage(message));
    }
}
