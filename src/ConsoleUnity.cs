/*
 * Runs only in batch mode. Before the splash screen it opens a console window, passes typed lines
 * to the dev console as commands, and echoes every Unity log message there: yellow for warnings,
 * red for errors and white for all other types.
 */
using UnityEngine;
using Windows;

public class ConsoleUnity : MonoBehaviour
{
    private static ConsoleWindow console;
    private static ConsoleInput input;
    private string strInput;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    public static void InitializeOnLoad()
    {
        if (Application.isBatchMode)
        {
            console = new ConsoleWindow();
            input = new ConsoleInput();
            console.Initialize();
            console.SetTitle(SystemFunctions.GetGameName() + " server " + SystemFunctions.GetVersion());
            input.OnInputText += new System.Action<string>(OnInputText);

            Application.logMessageReceived += HandleLog;

            Debug.Log("Windows Console Started");
        }
    }

    /// <summary>
    /// Outside batch mode the static console and input are never created, so disabling the
    /// component keeps Update from touching them.
    /// </summary>
    void Awake() { if (!Application.isBatchMode) enabled = false; }




    private static void OnInputText(string obj)
    {
        SickDev.DevConsole.DevConsole.singleton.ExecuteIfCommand(obj);
    }


    static void HandleLog(string message, string stackTrace, LogType type)
    {
        if (type == LogType.Warning)
        {
            System.Console.ForegroundColor = System.ConsoleColor.Yellow;
        }
        else if (type == LogType.Error)
        {
            System.Console.ForegroundColor = System.ConsoleColor.Red;
        }
        else
        {
            System.Console.ForegroundColor = System.ConsoleColor.White;
        }

        // A partly typed command is cleared before the log line is printed and redrawn after it,
        // so log output never splices into what the user is typing.
        if (System.Console.CursorLeft != 0)
            input.ClearLine();

        System.Console.WriteLine(message);

        input.RedrawInputLine();
    }

    void Update()
    {
        input.Update();
    }

    void OnDestroy()
    {
        // Only an enabled instance, which means one running in batch mode, shuts the console down.
        if (enabled)
        {
            console.Shutdown();
        }
    }
}
