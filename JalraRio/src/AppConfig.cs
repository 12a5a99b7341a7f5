/*
 * Holds the application's settings as a mode name, a skin name and eight loosely typed sections,
 * each a string-to-object dictionary that mirrors one JSON object in the config file. Load reads
 * the file with JavaScriptSerializer and CopyFrom moves recognised top-level keys onto the fields.
 * FillDefaults then adds any missing or null keys, so callers get populated sections even when the
 * file is absent or unreadable. The Get helpers coerce untyped JSON values into ints, bools and
 * doubles, falling back to a caller-supplied default. ToRoot rebuilds the top-level object and
 * Save writes it to the path Load recorded, while KeyLists supplies the default key-code lists and
 * key pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace JalraRio
{
    /// <summary>
    /// Load/save of the JSON config file as a thin dictionary-backed accessor.
    /// All values are read as object and coerced defensively (cfg may contain
    /// booleans serialized as true/false or 0/1).
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// These strings are both the accepted values of mode and the JSON key names of the
        /// standard, keyboard and gamepad sections; tablet has no section of its own.
        /// </summary>
        public const string ModeStandard = "standard";
        public const string ModeKeyboard = "keyboard";
        public const string ModeGamepad = "gamepad";
        public const string ModeTablet = "tablet";

        public string mode = ModeStandard;
        public string skin = "白哥侧身模版";

        public Dictionary<string, object> decoration = new Dictionary<string, object>();
        public Dictionary<string, object> standard = new Dictionary<string, object>();
        public Dictionary<string, object> keyboard = new Dictionary<string, object>();
        public Dictionary<string, object> gamepad = new Dictionary<string, object>();
        public Dictionary<string, object> network = new Dictionary<string, object>();
        public Dictionary<string, object> workarea = new Dictionary<string, object>();
        public Dictionary<string, object> next = new Dictionary<string, object>();
        public Dictionary<string, object> diy = new Dictionary<string, object>();

        /// <summary>
        /// Set only by Load and used by Save; ToRoot leaves it out, so it never reaches the file.
        /// </summary>
        [NonSerialized] public string filePath;

        static readonly JavaScriptSerializer ser = new JavaScriptSerializer();

        public static AppConfig Load(string path)
        {
            var cfg = new AppConfig();
            cfg.filePath = path;
            // A missing file skips parsing entirely, leaving only the defaults added below.
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    var root = ser.Deserialize<Dictionary<string,object>>(json);
                    // If an exception is thrown partway through, the keys already copied stay
                    // applied and the rest come from defaults.
                    cfg.CopyFrom(root);
                }
                catch (Exception) { /* fall through to defaults */ }
            }
            // An absent or empty next section gets the full default set, but a non-empty one only
            // gains the six keys FillDefaults adds. For example, a file whose next holds only
            // ui_port 9000 keeps that value and gains dm_sound_volume, yet never gets
            // sound_volume.
            if (cfg.next.Count == 0) cfg.next = DefaultNext();
            cfg.FillDefaults();
            return cfg;
        }

        /// <summary>
        /// Copies recognised top-level keys from a deserialized root object; absent keys and values
        /// of the wrong shape leave the current field untouched.
        /// </summary>
        public void CopyFrom(Dictionary<string,object> root)
        {
            object v;
            if (root.TryGetValue("mode", out v))
            {
                var s = v == null ? "" : v.ToString();
                int mi;
                // Numeric modes are accepted as digits: a stored 2 becomes "2" and maps to
                // gamepad, and 7 falls back to standard.
                if (int.TryParse(s, out mi)) s = ModeIntToString(mi);
                // Any other string, including "True" from a boolean, leaves mode as it was.
                if (s == ModeStandard || s == ModeKeyboard || s == ModeGamepad || s == ModeTablet)
                    mode = s;
            }
            if (root.TryGetValue("skin", out v) && v != null) skin = v.ToString();

            // The correctly spelled section is applied first, so the variant below can only add
            // keys it lacks and never override them.
            if (root.TryGetValue("decoration", out v) && v is Dictionary<string,object>)
                decoration = (Dictionary<string,object>)v;
            if (root.TryGetValue("decortation", out v) && v is Dictionary<string,object>)
            {
                // typo variant: merge quietly
                foreach (var kv in (Dictionary<string,object>)v)
                    if (!decoration.ContainsKey(kv.Key)) decoration[kv.Key] = kv.Value;
            }
            // Sections are replaced wholesale by the deserialized dictionaries, so keys not in the
            // file come only from FillDefaults.
            if (root.TryGetValue(ModeStandard, out v) && v is Dictionary<string,object>)
                standard = (Dictionary<string,object>)v;
            if (root.TryGetValue(ModeKeyboard, out v) && v is Dictionary<string,object>)
                keyboard = (Dictionary<string,object>)v;
            if (root.TryGetValue(ModeGamepad, out v) && v is Dictionary<string,object>)
                gamepad = (Dictionary<string,object>)v;
            if (root.TryGetValue("network", out v) && v is Dictionary<string,object>)
                network = (Dictionary<string,object>)v;
            if (root.TryGetValue("workarea", out v) && v is Dictionary<string,object>)
                workarea = (Dictionary<string,object>)v;
            if (root.TryGetValue("next", out v) && v is Dictionary<string,object>)
                next = (Dictionary<string,object>)v;
            // Unlike the other sections, diy is merged key by key into the existing dictionary, so
            // entries already present and not in the file survive.
            if (root.TryGetValue("diy", out v) && v is Dictionary<string,object>)
            {
                foreach (var kv in (Dictionary<string,object>)v)
                    diy[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Maps the numeric mode form to a name; 0 means keyboard, not standard, and any value
        /// outside 0 to 3 gives standard.
        /// </summary>
        public static string ModeIntToString(int m)
        {
            switch (m)
            {
                case 0: return ModeKeyboard;
                case 1: return ModeStandard;
                case 2: return ModeGamepad;
                case 3: return ModeTablet;
                default: return ModeStandard;
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, so the returned object can be modified without
        /// affecting later defaults.
        /// </summary>
        static Dictionary<string,object> DefaultNext()
        {
            var d = new Dictionary<string,object>();
            d["window_x"] = null;
            d["window_y"] = null;
            d["window_borderless"] = true;
            d["click_through"] = false;
            d["show_taskbar"] = true;
            d["sound_enable"] = true;
            d["mouse_sound"] = true;
            d["mouse_sound_pack"] = "kbd";
            d["sound_volume"] = 60;
            d["ui_port"] = 8765;
            d["key_press_offset"] = 4;
            d["stick_deadzone"] = 20;
            d["show_mouse_sprite"] = true;
            d["mouse_map_region"] = "monitor";
            d["mouse_mirror"] = false;
            d["mouse_speed"] = 40;
            d["remote_label"] = "";
            d["combo_fx"] = true;
            d["combo_show"] = true;
            d["danmaku_enable"] = false;
            d["danmaku_url"] = "";
            d["danmaku_poll"] = 3000;
            d["bili_room"] = "";
            d["bili_cookie"] = "";
            d["dm_sound_volume"] = 80;
            d["l2d_key_led"] = true;
            d["l2d_led_color"] = "warm";
            d["l2d_led_fx"] = "steady";
            d["danmaku_rules"] = new List<object>();
            return d;
        }

        /// <summary>
        /// Adds each default only where the key is missing or null, so any value read from the
        /// file, even one of the wrong type, is kept.
        /// </summary>
        public void FillDefaults()
        {
            SetDef(decoration, "rgb", new List<object>{0,255,0});
            SetDef(decoration, "window_size", new List<object>{1000,1000});
            SetDef(decoration, "topWindow", false);
            SetDef(decoration, "desktop_pet", false);
            SetDef(decoration, "leftHanded", false);
            SetDef(decoration, "mouse_force_move", true);
            SetDef(decoration, "mouse_speed", 1.0);
            SetDef(decoration, "offsetX", new List<object>{0,0});
            SetDef(decoration, "offsetY", new List<object>{0,0});
            SetDef(decoration, "scalar", new List<object>{1.0,1.0});
            SetDef(decoration, "hand_offset", new List<object>{0,0});
            SetDef(decoration, "l2d_correct", 1.99);
            SetDef(decoration, "l2d_horizontal_flip", false);
            SetDef(decoration, "l2d_offset", new List<object>{0.0,0.0});
            SetDef(decoration, "framerateLimit", 60);
            SetDef(decoration, "bg_solid", false);
            SetDef(decoration, "bg_color", "#00FF00");
            SetDef(decoration, "emoticonKeep", true);
            SetDef(decoration, "soundKeep", true);
            SetDef(decoration, "emoticonClear", new List<object>{17,222});
            SetDef(decoration, "soundClear", new List<object>{17,222});

            SetDef(next, "dm_sound_volume", 80);
            SetDef(next, "heatmap_show", true);
            SetDef(next, "combo_show", true);
            SetDef(next, "l2d_key_led", true);
            SetDef(next, "l2d_led_color", "warm");
            SetDef(next, "l2d_led_fx", "steady");

            // The main key list is stored under the key "keyboard" (the ModeKeyboard constant), in
            // this section and in the gamepad section alike.
            SetDef(standard, ModeKeyboard, KeyLists.StandardKeys);
            SetDef(standard, "hand", KeyLists.StandardKeys);
            SetDef(standard, "face", KeyLists.FaceCombos);
            SetDef(standard, "sounds", KeyLists.SoundCombos);
            SetDef(standard, "mouse_left", new List<object>{1});
            SetDef(standard, "mouse_right", new List<object>{2});
            SetDef(standard, "mouse_side", new List<object>{5,6});
            SetDef(standard, "l2d", true);
            SetDef(standard, "mouse", true);
            SetDef(standard, "l2d_expression", KeyLists.L2dExpressionCombos);
            SetDef(standard, "l2d_motion", KeyLists.L2dMotionCombos);
            SetDef(standard, "l2d_motion_lockhand", KeyLists.L2dLockHandCombos);

            SetDef(keyboard, ModeKeyboard, KeyLists.KeyboardKeys);
            SetDef(keyboard, "lefthand", KeyLists.KeyboardLeft);
            SetDef(keyboard, "righthand", KeyLists.KeyboardRight);
            SetDef(keyboard, "face", KeyLists.FaceCombos);
            SetDef(keyboard, "sounds", KeyLists.SoundCombos);
            SetDef(keyboard, "l2d", true);
            SetDef(keyboard, "l2d_expression", KeyLists.L2dExpressionCombos);
            SetDef(keyboard, "l2d_motion", KeyLists.L2dMotionCombos);
            SetDef(keyboard, "l2d_motion_lockhand", KeyLists.L2dLockHandCombos);

            SetDef(gamepad, ModeKeyboard, KeyLists.GamepadButtons);
            SetDef(gamepad, "lefthand", KeyLists.GamepadLeft);
            SetDef(gamepad, "righthand", KeyLists.GamepadRight);
            SetDef(gamepad, "L3", new List<object>{8});
            SetDef(gamepad, "R3", new List<object>{9});
            SetDef(gamepad, "face", KeyLists.FaceCombos);
            SetDef(gamepad, "sounds", KeyLists.SoundCombos);
            SetDef(gamepad, "l2d", true);
            SetDef(gamepad, "input_mode", 1);
            SetDef(gamepad, "gamepad_ID", 1);
            SetDef(gamepad, "stick_offset_L", new List<object>{403,278,19});
            SetDef(gamepad, "stick_offset_R", new List<object>{48,216,15});

            SetDef(network, "network", false);
            SetDef(network, "is_sender", true);
            SetDef(network, "send_ip", "192.168.0.1");
            SetDef(network, "send_port", 50001);
            SetDef(network, "receive_port", 50001);
            SetDef(network, "show_cat", true);

            SetDef(workarea, "workarea", false);
            SetDef(workarea, "top_left", new List<object>{0,0});
            SetDef(workarea, "right_bottom", new List<object>{1920,1080});

            SetDef(diy, "enable", false);
            SetDef(diy, "bg", "auto");
            SetDef(diy, "fx", "steady");
            SetDef(diy, "bright", 100);
            SetDef(diy, "shape", "round");
            SetDef(diy, "border", true);
            SetDef(diy, "capskin", "");
            SetDef(diy, "font", "");
            SetDef(diy, "fancy", new List<object>());
            SetDef(diy, "keys", new List<object>());
        }

        /// <summary>
        /// A stored null counts as missing: "rgb": null in the file is replaced with {0,255,0}.
        /// </summary>
        static void SetDef(Dictionary<string,object> d, string k, object v)
        {
            if (!d.ContainsKey(k) || d[k] == null) d[k] = v;
        }

        // ---------------------------------------------------------- accessors

        public int[] GetIntArray(Dictionary<string,object> section, string key, int[] def)
        {
            object v;
            // Strings are excluded because a string is itself enumerable and would otherwise turn
            // into one number per character. An empty list returns an empty array, not def.
            if (section != null && section.TryGetValue(key, out v) && v != null && !(v is string) && v is System.Collections.IEnumerable)
            {
                var list = new List<int>();
                // Each element goes through ToInt, so [1, "2", true] becomes {1, 2, 1}.
                foreach (var o in (System.Collections.IEnumerable)v)
                    list.Add(ToInt(o));
                return list.ToArray();
            }
            return def;
        }

        /// <summary>
        /// Doubles are truncated toward zero (2.7 gives 2). Other values are parsed from their
        /// text, so "12" gives 12, while "3.0", null or anything unparsable gives 0.
        /// </summary>
        public static int ToInt(object o)
        {
            if (o is bool) return ((bool)o)?1:0;
            if (o is int) return (int)o;
            if (o is long) return (int)(long)o;
            if (o is double) return (int)(double)o;
            int r;
            if (o != null && int.TryParse(o.ToString(), out r)) return r;
            return 0;
        }

        /// <summary>
        /// Only bool, int, double and three exact strings are recognised; "TRUE", "yes" or any
        /// other type, including long, gives false.
        /// </summary>
        public static bool ToBool(object o)
        {
            if (o is bool) return (bool)o;
            if (o is int) return ((int)o) != 0;
            if (o is double) return ((double)o) != 0;
            if (o is string) return (string)o == "true" || (string)o == "1" || (string)o == "True";
            return false;
        }

        public bool GetBool(Dictionary<string,object> section, string key, bool def)
        {
            object v;
            // A present but null value returns def rather than false.
            if (section != null && section.TryGetValue(key, out v) && v != null)
                return ToBool(v);
            return def;
        }

        /// <summary>
        /// Numeric types are widened directly; anything else is parsed from its text, and a value
        /// that fails to parse returns def.
        /// </summary>
        public double GetDouble(Dictionary<string,object> section, string key, double def)
        {
            object v;
            if (section != null && section.TryGetValue(key, out v) && v != null)
            {
                if (v is double) return (double)v;
                if (v is int) return (int)v;
                if (v is long) return (long)v;
                double r;
                if (double.TryParse(v.ToString(), out r)) return r;
            }
            return def;
        }

        /// <summary>
        /// Converts with Convert.ChangeType, so a stored 60 read as double gives 60.0. A value that
        /// cannot convert, such as "abc" read as int, returns def instead of throwing.
        /// </summary>
        public T GetNext<T>(string key, T def)
        {
            object v;
            if (next.TryGetValue(key, out v) && v != null)
            {
                try { return (T)Convert.ChangeType(v, typeof(T)); }
                catch (Exception) { return def; }
            }
            return def;
        }

        /// <summary>
        /// Writes into the live next dictionary; the change reaches the file only when Save is
        /// called.
        /// </summary>
        public void SetNext(string key, object v) { next[key] = v; }

        /// <summary>
        /// Tablet mode and any unrecognised or null mode share the standard section.
        /// </summary>
        public Dictionary<string,object> ModeSection(string m)
        {
            if (m == ModeKeyboard) return keyboard;
            if (m == ModeGamepad) return gamepad;
            if (m == ModeTablet) return standard;
            return standard;
        }

        /// <summary>
        /// Each mode's l2d flag defaults to true when the key is missing or null.
        /// </summary>
        public bool ModeL2d(string m)
        {
            var sec = ModeSection(m);
            if (m == ModeKeyboard) return GetBool(keyboard, "l2d", true);
            if (m == ModeGamepad) return GetBool(gamepad, "l2d", true);
            return GetBool(standard, "l2d", true);
        }

        public int[] WindowSize()
        {
            var ws = GetIntArray(decoration, "window_size", new[]{1000,1000});
            // Fewer than two entries, or either side below 100, resets both to 1000; for example
            // {50,800} becomes {1000,1000}. Extra trailing entries are returned unchanged.
            if (ws.Length < 2 || ws[0] < 100 || ws[1] < 100) ws = new[]{1000,1000};
            return ws;
        }

        /// <summary>
        /// The section dictionaries are placed in the root as they are, and mode is always written
        /// as its string form, so a numeric mode from the file is saved back as a name.
        /// </summary>
        public Dictionary<string,object> ToRoot()
        {
            var d = new Dictionary<string,object>();
            d["mode"] = mode;
            d["skin"] = skin;
            d["decoration"] = decoration;
            d[ModeStandard] = standard;
            d[ModeKeyboard] = keyboard;
            d[ModeGamepad] = gamepad;
            d["network"] = network;
            d["workarea"] = workarea;
            d["next"] = next;
            d["diy"] = diy;
            return d;
        }

        public void Save()
        {
            // Any write or serialization error is swallowed, so a failed save leaves the previous
            // file as it was and reports nothing.
            try { File.WriteAllText(filePath, ser.Serialize(ToRoot())); }
            catch (Exception) { }
        }
    }

    // --------------------------------------------------------- Key name table
    // Virtual-key codes.
    public static class KeyLists
    {
        // 标准模式按键（`standard` section）
        public static List<object> StandardKeys = new List<object>{
            27,49,50,51,52,53,9,81,87,69,82,16,65,83,68,70,17,90,88,67,86,18,32
        };

        // 键盘模式 13 键（`keyboard` section）
        public static List<object> KeyboardKeys = new List<object>{
            81,87,69,82,65,83,68,70,90,88,67,86,32
        };

        /// <summary>
        /// Default for the keyboard section's lefthand key.
        /// </summary>
        public static List<object> KeyboardLeft = new List<object>{
            85,73,79,74,75,76,186
        };
        /// <summary>
        /// Default for the keyboard section's righthand key.
        /// </summary>
        public static List<object> KeyboardRight = new List<object>{
            81,87,69,82,65,83,68,70
        };

        // 手柄模式 12 按钮
        public static List<object> GamepadButtons = new List<object>{
            10,11,12,13,4,6,0,1,2,3,5,7
        };
        public static List<object> GamepadLeft = new List<object>{
            10,11,12,13,4,6
        };
        public static List<object> GamepadRight = new List<object>{
            0,1,2,3,5,7
        };

        /// <summary>
        /// Each entry is a two-element list of codes, and every entry here shares the same first
        /// code.
        /// </summary>
        public static List<object> FaceCombos = new List<object>{
            new List<object>{17,97},new List<object>{17,98},new List<object>{17,99},new List<object>{17,100}
        };
        public static List<object> SoundCombos = new List<object>{
            new List<object>{17,90},new List<object>{17,88},new List<object>{17,67},new List<object>{17,86}
        };
        // 表情键组合键（l2d_expression）
        public static List<object> L2dExpressionCombos = new List<object>{
            new List<object>{17,49},new List<object>{17,50},new List<object>{17,51},new List<object>{17,52},new List<object>{17,53}
        };
        // 动作键组合键（l2d_motion，Ctrl+5 / Ctrl+6）
        public static List<object> L2dMotionCombos = new List<object>{
            new List<object>{17,53},new List<object>{17,54}
        };
        // 锁手键组合键（l2d_motion_lockhand，默认预设）
        public static List<object> L2dLockHandCombos = new List<object>{
            new List<object>{17,51},new List<object>{17,52}
        };
    }
}
