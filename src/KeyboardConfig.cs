/*
 * Holds the hotkey bindings, each with a Windows virtual-key code, an optional Ctrl modifier and
 * an optional controller button. KeyBinding.ToString and KeyName turn a binding into the text that
 * users read. ControllerBinding.Matches tests an incoming controller press against a binding.
 * KeyboardConfig gives each action a default binding, loads keys.json and saves the whole set back
 * as indented JSON.
 */
using System;
using System.IO;
using System.Text.Json;
namespace WpfDash
{
    /// <summary>A controller button: the device's name and its button number.</summary>
    public class ControllerBinding
    {
        public string Device { get; set; } = "";
        public int Button { get; set; } = -1;

        /// <summary>
        /// With the default Button of -1 this is never true, so an unset controller binding matches
        /// nothing; device names compare without case, so "wheel" matches "Wheel".
        /// </summary>
        public bool Matches(string device, int button) =>
            Button >= 0 && button == Button && string.Equals(device, Device, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A hotkey: a virtual-key code with optional Ctrl, and/or a controller button.</summary>
    public class KeyBinding
    {
        /// <summary>
        /// A Vk of 0 means no key, and ToString then shows only the controller part.
        /// </summary>
        public int Vk { get; set; }
        public bool Ctrl { get; set; }
        public ControllerBinding? Controller { get; set; }

        /// <summary>
        /// With two public constructors, System.Text.Json uses this parameterless one when reading
        /// keys.json and then sets the properties.
        /// </summary>
        public KeyBinding() { }

        public KeyBinding(int vk, bool ctrl = false)
        {
            Vk = vk;
            Ctrl = ctrl;
        }

        /// <summary>For the editor and the help panel, e.g. "Ctrl+R", "Esc", "Wheel · button 4".</summary>
        public override string ToString()
        {
            string key = Vk == 0 ? "" : (Ctrl ? "Ctrl+" : "") + KeyName(Vk);
            // Buttons are stored zero-based but shown one-based, so Button 3 prints as "button 4".
            string pad = Controller != null && Controller.Button >= 0 ? $"{Controller.Device} · button {Controller.Button + 1}" : "";
            // For example, Ctrl+R plus Wheel button 3 gives "Ctrl+R / Wheel · button 4"; either
            // part alone prints alone, and neither gives "".
            return key.Length > 0 && pad.Length > 0 ? key + " / " + pad : key + pad;
        }

        /// <summary>
        /// Digit and letter codes equal their ASCII characters, so 0x44 gives "D"; 0x62 gives
        /// "Num2", 0x7A gives "F11" (0x7A - 0x6F), and any unlisted code prints as hex, e.g. "VK
        /// 0xBA".
        /// </summary>
        public static string KeyName(int vk) => vk switch
        {
            0x08 => "Backspace", 0x09 => "Tab", 0x0D => "Enter", 0x1B => "Esc", 0x20 => "Space",
            0x21 => "PgUp", 0x22 => "PgDn", 0x23 => "End", 0x24 => "Home", 0x2D => "Ins", 0x2E => "Del",
            >= 0x30 and <= 0x39 => ((char)vk).ToString(),
            >= 0x41 and <= 0x5A => ((char)vk).ToString(),
            >= 0x60 and <= 0x69 => "Num" + (vk - 0x60),
            >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
            0xC0 => "`",
            _ => $"VK 0x{vk:X2}",
        };
    }

    /// <summary>The hotkeys, kept in Documents/RaceVisor/keys.json. A null binding is unbound.</summary>
    public class KeyboardConfig
    {
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
        private static string FilePath => AppPaths.File("keys.json");

        /// <summary>
        /// Deserializing starts from these initializers, so a binding absent from keys.json keeps
        /// its default, while an explicit null stays unbound.
        /// </summary>
        public KeyBinding? ToggleClickthrough { get; set; } = new(0x77, true);   // Ctrl+F8
        public KeyBinding? ExitApp { get; set; } = new(0x1B);                    // Esc
        public KeyBinding? LayoutClassic { get; set; } = new(0x31);              // 1
        public KeyBinding? LayoutMinimal { get; set; } = new(0x32);              // 2
        public KeyBinding? LayoutRacing { get; set; } = new(0x33);               // 3
        public KeyBinding? LayoutAnalysis { get; set; } = new(0x34);             // 4
        public KeyBinding? OpenLayoutEditor { get; set; } = new(0x44, true);     // Ctrl+D
        public KeyBinding? SaveLayout { get; set; } = new(0x53, true);           // Ctrl+S
        public KeyBinding? LoadLayout { get; set; } = new(0x4C, true);           // Ctrl+L
        public KeyBinding? Undo { get; set; } = new(0x5A, true);                 // Ctrl+Z
        public KeyBinding? ResetDefaults { get; set; } = new(0x08, true);        // Ctrl+Backspace
        public KeyBinding? OpenHotkeyEditor { get; set; } = new(0x4B, true);     // Ctrl+K
        public KeyBinding? ToggleRecording { get; set; } = new(0x52, true);      // Ctrl+R
        public KeyBinding? OpenReplay { get; set; } = new(0x4F, true);           // Ctrl+O
        public KeyBinding? RecenterKneeboard { get; set; } = new(0x78, true);    // Ctrl+F9
        public KeyBinding? ToggleFade { get; set; } = new(0x79, true);           // Ctrl+F10
        public KeyBinding? ResetRpmPeak { get; set; } = new(0x7A, true);         // Ctrl+F11
        public KeyBinding? ToggleKneeboard { get; set; } = new(0x7B, true);      // Ctrl+F12
        public KeyBinding? ToggleHelp { get; set; } = new(0x70);                 // F1

        /// <summary>The bindings on disk; the defaults when the file is missing or broken.</summary>
        public static KeyboardConfig Load() => AppPaths.ReadJson<KeyboardConfig>(FilePath) ?? new KeyboardConfig();

        /// <summary>
        /// Rewrites the whole file from the current bindings, null ones included.
        /// </summary>
        public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
