using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DarkSun.Host.Sdl;

/// <summary>
/// The launcher's painted art: the TrueType faces every screen is set in, and
/// the paintings the front panel hangs in.
/// </summary>
/// <remarks>
/// The fonts are Cinzel Decorative and Crimson Pro, embedded from
/// <c>assets/fonts</c>. The paintings are embedded from <c>assets/launcher</c>
/// as PNG files.
/// </remarks>
internal static class LauncherArt
{
    /// <summary>
    /// The display face — Cinzel Decorative's black weight, used for the title
    /// wordmark, the step numbers and the report codes.
    /// </summary>
    public static LauncherTrueTypeFont Display => s_display.Value;
    /// <summary>
    /// Lazy defers reading the font until a screen first asks for it. A font that isn't embedded
    /// throws on that first read, and with Lazy's default mode every later read rethrows the same
    /// exception.
    /// </summary>
    private static readonly Lazy<LauncherTrueTypeFont> s_display = new(() => Font("CinzelDecorative-Black.ttf"));

    /// <summary>The heading face — Cinzel Decorative's <c>700</c>.</summary>
    public static LauncherTrueTypeFont Heading => s_heading.Value;
    private static readonly Lazy<LauncherTrueTypeFont> s_heading = new(() => Font("CinzelDecorative-Bold.ttf"));

    /// <summary>Cinzel Decorative's <c>400</c> — the lighter weight of the display face.</summary>
    public static LauncherTrueTypeFont Light => s_light.Value;
    private static readonly Lazy<LauncherTrueTypeFont> s_light = new(() => Font("CinzelDecorative-Regular.ttf"));

    /// <summary>Body copy — Crimson Pro's <c>400</c>, the weight the design sets its prose in.</summary>
    public static LauncherTrueTypeFont Text => s_text.Value;
    private static readonly Lazy<LauncherTrueTypeFont> s_text = new(() => Font("CrimsonPro-Regular.ttf"));

    /// <summary>Crimson Pro Italic — the shader blurbs, report codes, verse in the designs.</summary>
    public static LauncherTrueTypeFont Italic => s_italic.Value;
    private static readonly Lazy<LauncherTrueTypeFont> s_italic = new(() => Font("CrimsonPro-Italic.ttf"));

    /// <summary>Crimson Pro's <c>600</c>.</summary>
    public static LauncherTrueTypeFont Strong => s_strong.Value;
    private static readonly Lazy<LauncherTrueTypeFont> s_strong = new(() => Font("CrimsonPro-SemiBold.ttf"));

    private static readonly Dictionary<(LauncherTrueTypeFont, int), LauncherTextFace> s_faces = new();

    /// <summary>
    /// One <i>face</i> of an embedded font at an exact height in logical pixels,
    /// created once and shared.
    /// </summary>
    /// <remarks>
    /// Every face other than one of <see cref="Text"/> is given the
    /// <see cref="Text"/> face of the same size to fall back to.
    /// </remarks>
    public static LauncherTextFace Face(LauncherTrueTypeFont font, int pixels)
    {
        // Monitor locks are re-entrant, so the nested Face(Text, pixels) call below takes this
        // same lock without blocking.
        lock (s_faces)
        {
            if (!s_faces.TryGetValue((font, pixels), out var face))
                s_faces[(font, pixels)] = face =
                    new LauncherTextFace(font, pixels, ReferenceEquals(font, Text) ? null : Face(Text, pixels));
            return face;
        }
    }

    private static readonly Dictionary<string, LauncherImage?> s_pictures = new();

    /// <summary>
    /// One of the launcher's embedded paintings, decoded once and shared.
    /// </summary>
    /// <param name="name">The image's name without its extension.</param>
    /// <returns>
    /// The picture, or <see langword="null"/> when no image of that name is
    /// embedded — a build of the launcher without its art must still run.
    /// </returns>
    public static LauncherImage? Picture(string name)
    {
        // Decoding happens under the lock, so concurrent callers decode each picture at most once.
        lock (s_pictures)
        {
            if (!s_pictures.TryGetValue(name, out var image))
            {
                try
                {
                    // For the name "title" this looks up the manifest resource
                    // "DarkSun.Launcher.art.title.png".
                    var bytes = Resource("art." + name + ".png");
                    image = bytes == null ? null : LauncherPng.Read(bytes);
                }
                catch (InvalidDataException)
                {
                    // A corrupt embedded image must not take the launcher down.
                    image = null;
                }

                // A missing or corrupt image is cached as null too, so it is looked up only once.
                s_pictures[name] = image;
            }

            return image;
        }
    }

    /// <summary>
    /// The nine-slice guides authored with one of the embedded images, as
    /// <c>(left, top, right, bottom)</c> insets, or <see langword="null"/> when
    /// there are none.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom)? Slice(string name)
    {
        // Unlike pictures, slice files are not cached; every call reads the resource again.
        var bytes = Resource("art." + name + ".slice.txt");
        return bytes == null ? null : ParseSlice(Encoding.ASCII.GetString(bytes));
    }

    /// <summary>
    /// Four whitespace-separated integers — a slice file's contents.
    /// </summary>
    internal static (int, int, int, int)? ParseSlice(string text)
    {
        // A null separator array splits on any whitespace and drops empty entries, so "12 8\n12
        // 8\n" gives four parts.
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None rejects signs, so a negative inset makes the whole result null. So
        // does any value beyond int.MaxValue, or a count other than four.
        if (parts.Length != 4 ||
            !parts.All(p => int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
        {
            return null;
        }

        // Every part already passed the stricter check above, so this Parse cannot throw.
        var v = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return (v[0], v[1], v[2], v[3]);
    }

    private static LauncherTrueTypeFont Font(string name) =>
        new(Resource(@"fonts." + name) ?? throw new InvalidOperationException("the launcher font " + name + " is not embedded"));

    private static byte[]? Resource(string name)
    {
        // GetManifestResourceStream returns null for a name that isn't embedded, and callers treat
        // that null as absent.
        using var stream = typeof(LauncherArt).Assembly
            .GetManifestResourceStream("DarkSun.Launcher." + name);
        if (stream == null)
            return null;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
