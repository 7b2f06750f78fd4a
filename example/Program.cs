// The start: does Unity's part for the game and no more. It takes the settings from its arguments,
// registers the scenes (the build settings), runs the frame loop and turns typed commands into what
// a player does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Settings
{
    public static string ServerHost = "127.0.0.1";
    public static int ServerPort = 8800;
    public static Network.NetworkMode Mode = Network.NetworkMode.Client;
    public static string Vehicle;  // PlayerInfo's DefaultVehicleIds, as a scene's inspector sets it (null: the game's default)
}

public static class Program
{
    const float FrameTime = 1f / 60f;
    static bool quit;

    public static void Main(string[] args)
    {
        string scene = "MainMenu";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            string value = args[i + 1];
            switch (args[i])
            {
                case "--server":
                    Settings.ServerHost = value.Split(':')[0];
                    Settings.ServerPort = int.Parse(value.Split(':')[1]);
                    break;
                case "--mode": Settings.Mode = Enum.Parse<Network.NetworkMode>(value, true); break;
                case "--data": Engine.DataPath = value; break;
                case "--version": Engine.Version = value; break;
                case "--scene": scene = value; break;
                case "--vehicle": Settings.Vehicle = value; break;
            }
        }

        Start(scene);

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) commands.Add(line);
            commands.Add("quit");
        }) { IsBackground = true }.Start();

        while (!quit)
        {
            if (commands.TryTake(out string line)) Command(line);
            else Run(FrameTime);
        }
    }

    public static void Start(string scene)
    {
        Scenes.RegisterAll();
        SceneManager.LoadScene(scene);
        Run(FrameTime);
    }

    /// <summary>Runs frames for the given seconds of real time.</summary>
    public static void Run(float seconds)
    {
        var clock = Stopwatch.StartNew();
        do
        {
            var frame = Stopwatch.StartNew();
            Engine.Tick(FrameTime);
            int rest = (int)(FrameTime * 1000 - frame.ElapsedMilliseconds);
            if (rest > 0) Thread.Sleep(rest);
        } while (clock.Elapsed.TotalSeconds < seconds - FrameTime / 2);  // Run(FrameTime) is one frame (a held touch is set for each)
    }

    /// <summary>
    /// press PATH | down PATH | up PATH | type PATH TEXT | key KEY [SECONDS] | touch X Y [SECONDS] |
    /// wait SECONDS | show | pause | quit
    /// </summary>
    public static void Command(string line)
    {
        string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        float Seconds(int i) => words.Length > i ? float.Parse(words[i]) : FrameTime;
        try
        {
            switch (words[0])
            {
                case "press":
                    Find(words[1]).GetComponent<Button>().OnPointerClick(new PointerEventData());
                    break;
                case "down":
                    foreach (var h in Find(words[1]).GetComponents<IPointerDownHandler>()) h.OnPointerDown(new PointerEventData());
                    break;
                case "up":
                    foreach (var h in Find(words[1]).GetComponents<IPointerUpHandler>()) h.OnPointerUp(new PointerEventData());
                    break;
                case "type":
                    var field = Find(words[1]).GetComponent<TMP_InputField>();
                    field.text = words.Length > 2 ? words[2] : "";
                    field.onEndEdit.Invoke(field.text);
                    break;
                case "key":
                    var key = Enum.Parse<KeyCode>(words[1], true);
                    Engine.PressKey(key);
                    Run(Seconds(2));
                    Engine.ReleaseKey(key);
                    break;
                case "touch":
                    var position = new Vector2(float.Parse(words[1]), float.Parse(words[2].Split(' ')[0]));
                    float held = words[2].Contains(' ') ? float.Parse(words[2].Split(' ')[1]) : FrameTime;
                    Engine.SetTouches(new Touch { phase = TouchPhase.Began, position = position, tapCount = 1 });
                    Run(FrameTime);
                    var clock = Stopwatch.StartNew();
                    while (clock.Elapsed.TotalSeconds < held)
                    {
                        Engine.SetTouches(new Touch { phase = TouchPhase.Stationary, position = position, tapCount = 1 });
                        Run(FrameTime);
                    }
                    Engine.SetTouches(new Touch { phase = TouchPhase.Ended, position = position, tapCount = 1 });
                    break;
                case "wait":
                    Run(Seconds(1));
                    break;
                case "show":
                    foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.isActiveAndEnabled))
                        Console.WriteLine(Path(text.transform) + ": " + text.text);
                    foreach (var net in UnityEngine.Object.FindObjectsOfType<NetworkComponent>().Where(c => c.isActiveAndEnabled))
                        Console.WriteLine(Path(net.transform) + ": " + net.GetType().Name + " of player " + net.owner + " at " + net.transform.position);
                    if (Engine.GUIText != null) Console.WriteLine("GUI: " + Engine.GUIText);
                    break;
                case "pause":
                    Engine.Pause(true);
                    Run(FrameTime);
                    Engine.Pause(false);
                    break;
                case "quit":
                    Engine.Quit();
                    quit = true;
                    break;
                default:
                    Console.WriteLine("Unknown command: " + words[0]);
                    break;
            }
        }
        catch (Exception e) when (!(e is ThreadInterruptedException))
        {
            Console.WriteLine(line + ": " + e.Message);
        }
    }

    static GameObject Find(string path)
    {
        return GameObject.Find(path) ?? throw new ArgumentException("no active object " + path);
    }

    public static string Path(Transform t)
    {
        return t.parent == null ? t.name : Path(t.parent) + "/" + t.name;
    }
}
