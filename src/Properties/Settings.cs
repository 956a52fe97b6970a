/*
 * Keeps the program's per-user options through ApplicationSettingsBase: one shared Default
 * instance, wrapped by SettingsBase.Synchronized, and one typed property per option that reads and
 * writes the base indexer under its own name. When user.config holds no value for a property, its
 * DefaultSettingValue string is converted to the property's type and used instead. Changes stay in
 * memory until Save is called on the instance. The options are cfg_lang, cfg_note_uri, four
 * cfg_pause_* values, five cfg_color_* colours, four cfg_show_* flags and cfg_cur_dir.
 */
using System.Configuration;
using System.Windows.Media;

namespace Meter.Properties
{
    /// <summary>
    /// 用户设置，保存在用户的 user.config 中
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("1")]
        public int cfg_lang
        {
            // The indexer key must match the property name exactly, because the settings provider
            // stores each value under that name. The cast unboxes, so it throws
            // InvalidCastException if the stored object has another type.
            get { return (int)this["cfg_lang"]; }
            set { this["cfg_lang"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("http://www.meter-vendor.example/ad/note.html")]
        public string cfg_note_uri
        {
            get { return (string)this["cfg_note_uri"]; }
            set { this["cfg_note_uri"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int cfg_pause_type
        {
            get { return (int)this["cfg_pause_type"]; }
            set { this["cfg_pause_type"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("4")]
        public int cfg_pause_time_ss
        {
            get { return (int)this["cfg_pause_time_ss"]; }
            set { this["cfg_pause_time_ss"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0.01")]
        public float cfg_pause_current
        {
            get { return (float)this["cfg_pause_current"]; }
            set { this["cfg_pause_current"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0.1")]
        public float cfg_pause_waat
        {
            get { return (float)this["cfg_pause_waat"]; }
            set { this["cfg_pause_waat"] = value; }
        }

        /// <summary>
        /// Colour defaults are #AARRGGBB strings read by WPF's colour converter. For example,
        /// #FFFFFF00 is alpha FF with red FF, green FF and blue 00, which gives an opaque yellow.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("#FFFFFF00")]
        public Color cfg_color_v
        {
            get { return (Color)this["cfg_color_v"]; }
            set { this["cfg_color_v"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("#FF00FFFF")]
        public Color cfg_color_a
        {
            get { return (Color)this["cfg_color_a"]; }
            set { this["cfg_color_a"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("#FF800080")]
        public Color cfg_color_w
        {
            get { return (Color)this["cfg_color_w"]; }
            set { this["cfg_color_w"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("#FFFF0000")]
        public Color cfg_color_t
        {
            get { return (Color)this["cfg_color_t"]; }
            set { this["cfg_color_t"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("#FF000000")]
        public Color cfg_color_font
        {
            get { return (Color)this["cfg_color_font"]; }
            set { this["cfg_color_font"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool cfg_show_v
        {
            get { return (bool)this["cfg_show_v"]; }
            set { this["cfg_show_v"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool cfg_show_a
        {
            get { return (bool)this["cfg_show_a"]; }
            set { this["cfg_show_a"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool cfg_show_w
        {
            get { return (bool)this["cfg_show_w"]; }
            set { this["cfg_show_w"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool cfg_show_temp
        {
            get { return (bool)this["cfg_show_temp"]; }
            set { this["cfg_show_temp"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cfg_cur_dir
        {
            get { return (bool)this["cfg_cur_dir"]; }
            set { this["cfg_cur_dir"] = value; }
        }
    }
}
