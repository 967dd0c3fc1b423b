using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IntegratedManagement.Client;

/// <summary>
/// TextBox.PlaceholderText, which .NET Framework 4.8 lacks. The value is kept per text box; on
/// Windows it is also set as the edit control's cue banner, whenever the box has a handle. Mono's
/// managed TextBox draws no cue text, so there the value is only kept.
/// </summary>
internal static class TextBoxPlaceholder
{
    private const int SetCueBanner = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Values = new();
    private static readonly bool NativeEdit = Type.GetType("Mono.Runtime") is null;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint window, int message, nint wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Values.TryGetValue(box, out var value) ? value : string.Empty;
            set
            {
                var first = !Values.TryGetValue(box, out _);
                Values.Remove(box);
                Values.Add(box, value ?? string.Empty);
                if (!NativeEdit) return;
                // A box without a handle gets the cue banner when its handle is created.
                if (first) box.HandleCreated += (_, _) => ShowCue(box);
                if (box.IsHandleCreated) ShowCue(box);
            }
        }
    }

    private static void ShowCue(TextBox box) => SendMessage(box.Handle, SetCueBanner, 1, box.PlaceholderText);
}
