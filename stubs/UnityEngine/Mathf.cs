// Stand-in for UnityEngine.Mathf: the float helpers the plug-in uses. Not the real engine.
using System;

namespace UnityEngine;

public static class Mathf
{
    /// <summary>
    /// Here this is a constant equal to float.Epsilon. Unity's Epsilon is a static readonly field
    /// that becomes the smallest normal float when flush-to-zero is on.
    /// </summary>
    public const float Epsilon = float.Epsilon;
    public const float Deg2Rad = (float)(Math.PI / 180.0);
    public const float Rad2Deg = (float)(180.0 / Math.PI);

    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);

    // Equal within a relative 1e-6, or a few float epsilons near zero.
    public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
}
