// Stand-in for the Unity runtime that a game's frame runs on: Time, Input, Debug, WaitForSeconds, Coroutine,
// and PlayerLoop.Step, one frame as Unity plays it: a pending scene load, Start, Update, then coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float deltaTime { get; private set; }
    public static int frameCount { get; private set; }

    internal static void Advance(float seconds)
    {
        deltaTime = seconds;
        time += seconds;
        frameCount++;
    }
}

public enum KeyCode
{
    None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
}

public static class Input
{
    private static readonly HashSet<KeyCode> Down = new();

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    // The host's side: the key goes down in the next frame.
    public static void Press(KeyCode key) => Down.Add(key);

    internal static void EndFrame() => Down.Clear();
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
}

public class WaitForSeconds
{
    internal readonly float seconds;

    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

public class Coroutine
{
    internal IEnumerator routine;
    private int _frame;
    private float _until;

    internal bool Due => Time.frameCount > _frame && Time.time >= _until;

    // A null resumes in the next frame, a WaitForSeconds once that much time has passed.
    internal bool Advance()
    {
        if (!routine.MoveNext()) return false;
        _frame = Time.frameCount;
        _until = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
        return true;
    }
}

public static class PlayerLoop
{
    public static void Step(float deltaTime = 0.02f)
    {
        Time.Advance(deltaTime);
        SceneManager.FinishLoad();
        var behaviours = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
        foreach (var behaviour in behaviours.Where(b => !b.started))
        {
            behaviour.started = true;
            behaviour.Call("Start");
        }

        foreach (var behaviour in behaviours) behaviour.Call("Update");
        foreach (var behaviour in behaviours)
        {
            foreach (var coroutine in behaviour.routines.Where(c => c.Due).ToList())
            {
                if (!coroutine.Advance()) behaviour.routines.Remove(coroutine);
            }
        }

        Input.EndFrame();
    }
}
