/*
 * Turns an arrow color preset into a display color and a localized name. Brightness can pulse, and
 * the pulse runs on unscaled time, so it keeps going while the game is paused.
 */
using UnityEngine;

namespace Ellavex.SagaCompanions;

static class ArrowAlert
{
  internal const int Threshold = 10;

  /// <summary>
  /// This is a cosine ramp from 0 to 1 and back every 2/1.5 ≈ 1.33 s. When disabled it stays at 1,
  /// which Tint treats as full brightness.
  /// </summary>
  internal static float Pulse(bool enabled) =>
    enabled ? 0.5f - 0.5f * Mathf.Cos(Time.unscaledTime * Mathf.PI * 1.5f) : 1f;

  internal static Color Tint(ArrowColor preset, float pulse = 1f)
  {
    Color color = preset switch
    {
      ArrowColor.Orange => new Color32(255, 168, 36, 255),
      ArrowColor.Red => new Color32(255, 105, 85, 255),
      ArrowColor.Green => new Color32(128, 255, 65, 255),
      ArrowColor.Blue => new Color32(81, 212, 255, 255),
      ArrowColor.White => Color.white,
      _ => new Color32(255, 242, 44, 255),
    };
    // A pulse of 0 dims the preset to 68%, and a pulse of 1 keeps it as is. Alpha is always forced
    // opaque.
    var bright = Mathf.Lerp(.68f, 1f, pulse);
    return new Color(color.r * bright, color.g * bright, color.b * bright, 1f);
  }

  internal static string Label(ArrowColor preset) => preset switch
  {
    ArrowColor.Orange => Plugin.Text("Orange", "Orange"),
    ArrowColor.Red => Plugin.Text("Rouge", "Red"),
    ArrowColor.Green => Plugin.Text("Vert", "Green"),
    ArrowColor.Blue => Plugin.Text("Bleu", "Blue"),
    ArrowColor.White => Plugin.Text("Blanc", "White"),
    _ => Plugin.Text("Jaune", "Yellow"),
  };
}
