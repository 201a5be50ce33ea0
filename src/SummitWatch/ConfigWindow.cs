/*
 * Draws an in-game window for editing the BepInEx config entries. Rows are grouped by category and
 * section, and the window offers a search filter, a reset button on each row and a two-click reset
 * for everything visible. Open turns off immediate saving and subscribes to SettingChanged a
 * single time. After that, each edit marks the window dirty with a timestamp, Draw saves once
 * edits have been quiet for a short delay, and Close saves anything still pending before turning
 * immediate saving back on. Every edit goes through Set, which converts the value to the entry's
 * type, sends three settings through Watch and marks the window dirty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using SummitWatch.Core;
using UnityEngine;

namespace SummitWatch;

// The settings window.
//
// The settings file is normally written the very moment a setting changes,
// because SaveOnConfigSet defaults to true. A settings window that writes on
// every keystroke is unusable, so that is turned off only while the window is
// open, edits are saved a moment after they arrive, and once more when the
// window closes.
internal sealed class ConfigWindow
{
    /// <summary>
    /// Quiet time after the last edit before Draw writes the file, in the same units as Watch.Now.
    /// </summary>
    const double SaveDelay = 0.5;

    /// <summary>
    /// GUILayout.Window hands back the dragged or resized rect each frame, and it is stored back
    /// here.
    /// </summary>
    Rect _rect = new(60, 60, 820, 760);
    Vector2 _scroll;
    /// <summary>
    /// The selected tab. ConfigUi.All shows every row, with category headings between groups.
    /// </summary>
    string _category = ConfigUi.All;
    string _filter = "";
    /// <summary>
    /// Built on the first Draw and never set back to null, so rows are not rebuilt while the window
    /// exists.
    /// </summary>
    List<Row> _rows;
    /// <summary>
    /// Deadline for the second click of a bulk reset. Zero means the button is not armed.
    /// </summary>
    double _confirmResetUntil;

    bool _dirty;
    double _changedAt;
    /// <summary>
    /// Keeps reopening the window from adding a second SettingChanged handler.
    /// </summary>
    bool _hooked;

    public bool IsOpen { get; private set; }

    public void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    public void Open()
    {
        if (IsOpen || SwConfig.File == null) return;
        IsOpen = true;

        // Hold the writes back until the window closes.
        SwConfig.File.SaveOnConfigSet = false;

        if (!_hooked)
        {
            // The handler stays subscribed after Close. MarkDirty ignores events while the window
            // is shut, and the normal immediate save handles those.
            SwConfig.File.SettingChanged += (_, _) => MarkDirty();
            _hooked = true;
        }
    }

    public void Close()
    {
        if (!IsOpen) return;
        IsOpen = false;
        // Saves before immediate saving is switched back on, so pending edits are written here.
        SaveNow();
        SwConfig.File.SaveOnConfigSet = true;
    }

    void MarkDirty()
    {
        if (!IsOpen) return;
        _dirty = true;
        _changedAt = Watch.Now;
    }

    void SaveNow()
    {
        // The flag is cleared before saving, so a failed save is logged and not retried until the
        // next edit marks the window dirty again.
        if (!_dirty || SwConfig.File == null) return;
        _dirty = false;
        try { SwConfig.File.Save(); }
        catch (Exception e) { Plugin.LogOnce("ConfigSave", e); }
    }

    // Called every frame while the window is open. Writes happen a little
    // after the last edit rather than every time the mouse button goes down.
    public void Draw(Watch w)
    {
        if (!IsOpen) return;

        // Each edit moves _changedAt forward. With a 0.5 delay, edits at 10.0 and 10.3 are saved
        // on the first frame at or after 10.8.
        if (_dirty && Watch.Now - _changedAt >= SaveDelay) SaveNow();
        _rows ??= BuildRows();

        Styles.Ensure();
        // The lambda captures w so the window body can apply changes through Watch.
        _rect = GUILayout.Window(1398227782, _rect, _ => DrawWindow(w), "Summit Watch config", Styles.Window);
    }

    static List<Row> BuildRows()
    {
        var rows = new List<Row>();
        var order = 0;
        // Order records the position in this enumeration. It breaks ties in the sort below, since
        // List.Sort is not stable.
        foreach (var pair in SwConfig.File!)
        {
            var entry = pair.Value;
            var section = entry.Definition.Section;
            var key = entry.Definition.Key;
            if (ConfigUi.Hidden(section, key)) continue;

            var type = entry.SettingType;
            var row = new Row
            {
                Entry = entry,
                Section = section,
                Key = key,
                Category = ConfigUi.Category(section),
                Description = entry.Description?.Description ?? "",
                Id = "swcfg." + section + "." + key,
                Order = order++,
                IsBool = type == typeof(bool),
                IsInt = type == typeof(int),
                IsFloat = type == typeof(float) || type == typeof(double),
                IsEnum = type.IsEnum,
                IsString = type == typeof(string),
            };
            // Only bool, int, float, double, enum and string entries get a control; any other
            // setting type is left out.
            if (!row.IsBool && !row.IsInt && !row.IsFloat && !row.IsEnum && !row.IsString) continue;

            // A category missing from ConfigUi.Categories gets -1, which sorts ahead of every
            // listed category.
            row.CategoryIndex = Array.IndexOf(ConfigUi.Categories, row.Category);
            row.Label = Label(row);

            if (row.IsInt || row.IsFloat)
            {
                // A slider needs an end on each side. An acceptable range on
                // the entry, when there is one, takes precedence.
                var fallback = Convert.ToDouble(entry.DefaultValue, CultureInfo.InvariantCulture);
                ConfigUi.Range(section, key, fallback, row.IsInt, out row.Min, out row.Max);

                // Bounds from an acceptable-value range replace whatever Range wrote, but only
                // when both bounds can be read.
                if (entry.Description?.AcceptableValues is { } range) ReadRange(range, row);
            }

            rows.Add(row);
        }

        rows.Sort((a, b) => a.CategoryIndex != b.CategoryIndex
            ? a.CategoryIndex.CompareTo(b.CategoryIndex)
            : a.Order.CompareTo(b.Order));
        return rows;
    }

    // BepInEx wraps the bounds in a generic range, so they are read by
    // property name.
    static void ReadRange(AcceptableValueBase range, Row row)
    {
        var type = range.GetType();
        // If either property is absent or returns null, the Min and Max set earlier stay as they
        // are.
        var min = type.GetProperty("MinValue")?.GetValue(range);
        var max = type.GetProperty("MaxValue")?.GetValue(range);
        if (min == null || max == null) return;
        row.Min = Convert.ToDouble(min, CultureInfo.InvariantCulture);
        row.Max = Convert.ToDouble(max, CultureInfo.InvariantCulture);
    }

    static string Label(Row row)
    {
        // Detector sections get their own wording for three keys. Any other key falls through to
        // the generic rules below.
        if (ConfigUi.IsDetector(row.Section))
        {
            switch (row.Key)
            {
                case "Enabled": return "Detector on";
                case "Weight": return "Weight (one hit)";
                case "Cap": return "Cap (most it adds alone)";
            }
        }
        if (row.Key == "Enabled") return "On";
        return ConfigUi.Pretty(row.Key);
    }

    static string SectionTitle(string section)
    {
        // A null id means the section is not a detector, so the section name itself is prettified.
        var id = ConfigUi.DetectorId(section);
        return id == null ? ConfigUi.Pretty(section) : DetectorIds.DisplayName(id);
    }

    bool Visible(Row r) =>
        (_category == ConfigUi.All || r.Category == _category)
        && ConfigUi.Matches(_filter, r.Label, r.Key, r.Description, SectionTitle(r.Section), r.Category);

    static bool IsDefault(Row r)
    {
        var value = r.Entry.BoxedValue;
        var dflt = r.Entry.DefaultValue;
        // Float comparison uses a 1e-6 tolerance, so a tiny rounding difference from the slider or
        // text field does not count as a change.
        if (r.IsFloat)
            return Math.Abs(Convert.ToDouble(value, CultureInfo.InvariantCulture)
                            - Convert.ToDouble(dflt, CultureInfo.InvariantCulture)) < 1e-6;
        // Everything else uses boxed Equals, which needs the value and the default to share a type
        // as well as a value.
        return Equals(value, dflt);
    }

    void DrawWindow(Watch w)
    {
        var now = Watch.Now;

        GUILayout.BeginHorizontal();
        GUILayout.Label("Changes save by themselves and work right away. R puts one setting back.", Styles.Small);
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("X", Styles.Button, GUILayout.Width(32)))
        {
            Close();
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // The tab loop recolours the text, so the original colour is kept here and restored
        // afterwards.
        var keep = GUI.contentColor;
        foreach (var cat in ConfigUi.Categories)
        {
            GUI.contentColor = cat == _category ? new Color(1f, 0.86f, 0.3f) : keep;
            if (GUILayout.Button(cat, Styles.Button))
            {
                _category = cat;
                _scroll = Vector2.zero;
                _confirmResetUntil = 0;
            }
        }
        GUI.contentColor = keep;
        GUILayout.EndHorizontal();

        // Counts depend on the open category and the typed filter.
        var shown = 0;
        var changed = 0;
        foreach (var r in _rows)
            if (Visible(r))
            {
                shown++;
                if (!IsDefault(r)) changed++;
            }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Search", Styles.Label, GUILayout.Width(60));
        _filter = GUILayout.TextField(_filter ?? "", GUILayout.Width(220));
        if (_filter.Length > 0 && GUILayout.Button("Clear", Styles.Button, GUILayout.Width(60))) _filter = "";
        GUILayout.Label($"{shown} settings, {changed} changed", Styles.Small, GUILayout.Width(170));
        GUILayout.FlexibleSpace();

        // Resetting many settings at once asks twice.
        var confirming = now <= _confirmResetUntil;
        var scope = _category == ConfigUi.All && _filter.Length == 0 ? "all" : "these";
        // The button is disabled when no visible row differs from its default, and enabling is
        // restored right after it.
        GUI.enabled = changed > 0;
        if (GUILayout.Button(confirming ? "Click again" : "Set " + scope + " to default", Styles.Button, GUILayout.Width(170)))
        {
            if (confirming) { _confirmResetUntil = 0; ResetVisible(w); }
            else _confirmResetUntil = now + 3;
        }
        GUI.enabled = true;
        GUILayout.EndHorizontal();

        GUILayout.Space(4);

        // The scroll area grows with the window and keeps at least 300 pixels of height.
        _scroll = GUILayout.BeginScrollView(_scroll,
            GUILayout.Height(Mathf.Max(300f, _rect.height - 150f)));

        // These remember the last heading printed. A heading is drawn only when the group changes,
        // and a new category clears the section so its first section is titled again.
        string heldCategory = null, heldSection = null;
        foreach (var r in _rows)
        {
            if (!Visible(r)) continue;

            // The group heading is only shown on the whole catalogue; under a
            // single category the tab already names the group.
            if (_category == ConfigUi.All && r.Category != heldCategory)
            {
                GUILayout.Space(8);
                GUI.contentColor = new Color(1f, 0.86f, 0.3f);
                GUILayout.Label(r.Category, Styles.Big);
                GUI.contentColor = keep;
                heldCategory = r.Category;
                heldSection = null;
            }
            if (r.Section != heldSection)
            {
                GUILayout.Space(6);
                GUILayout.Label(SectionTitle(r.Section), Styles.Header);
                heldSection = r.Section;
            }

            DrawRow(w, r);
        }

        if (shown == 0) GUILayout.Label("Nothing matches.", Styles.Small);

        GUILayout.EndScrollView();
        // Dragging is enabled last so the controls above take clicks first.
        GUI.DragWindow();
    }

    void DrawRow(Watch w, Row r)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Space(12);
        GUILayout.Label(r.Label, Styles.Label, GUILayout.Width(230));

        var entry = r.Entry;
        if (r.IsBool)
        {
            var value = (bool)entry.BoxedValue!;
            var keep = GUI.contentColor;
            GUI.contentColor = value ? new Color(0.55f, 1f, 0.55f) : new Color(1f, 0.55f, 0.55f);
            if (GUILayout.Button(value ? "ON" : "OFF", Styles.Button, GUILayout.Width(70)))
                Set(w, r, !value);
            GUI.contentColor = keep;
        }
        else if (r.IsEnum)
        {
            // Clicking moves to the next enum value and wraps around: with three values, index 2
            // goes to 0. A value not in the list gives -1, so the click moves to the first value.
            var all = Enum.GetValues(r.Entry.SettingType);
            var at = Array.IndexOf(all, entry.BoxedValue);
            if (GUILayout.Button(ConfigUi.Pretty(entry.BoxedValue.ToString()) + "  >", Styles.Button, GUILayout.Width(200)))
                Set(w, r, all.GetValue((at + 1) % all.Length)!);
        }
        else if (r.IsString)
        {
            var current = (string)entry.BoxedValue ?? "";
            var typed = GUILayout.TextField(current, GUILayout.Width(380));
            // This writes on every keystroke that changes the text. Saving still waits for the
            // quiet delay.
            if (typed != current) Set(w, r, typed);
        }
        else
        {
            DrawNumber(w, r);
        }

        GUILayout.FlexibleSpace();

        // When the value is at its default, an equal-width space stands in for the R button, which
        // keeps the columns aligned.
        if (!IsDefault(r))
        {
            if (GUILayout.Button("R", Styles.Button, GUILayout.Width(30))) Set(w, r, entry.DefaultValue);
        }
        else
        {
            GUILayout.Space(34);
        }
        GUILayout.EndHorizontal();

        // Detector rows get no description line. Other settings show their
        // description, plus the default while the value differs from it.
        if (!ConfigUi.IsDetector(r.Section) && r.Description.Length > 0)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(24);
            GUILayout.Label(r.Description + (IsDefault(r) ? "" : $"  (default: {Show(r, entry.DefaultValue)})"), Styles.Small);
            GUILayout.EndHorizontal();
        }
    }

    void DrawNumber(Watch w, Row r)
    {
        var entry = r.Entry;
        var value = Convert.ToDouble(entry.BoxedValue, CultureInfo.InvariantCulture);

        // The slider only runs between the row's ends.
        var slider = (float)Math.Max(r.Min, Math.Min(r.Max, value));
        var dragged = GUILayout.HorizontalSlider(slider, (float)r.Min, (float)r.Max, GUILayout.Width(260));
        if (Math.Abs(dragged - Math.Max(r.Min, Math.Min(r.Max, value))) > 1e-6)
            Set(w, r, ConfigUi.Snap(dragged, r.Min, r.Max, r.IsInt));

        GUILayout.Space(8);

        // The name must be set just before the field it labels. Id includes section and key, so
        // each focus check matches one row only.
        GUI.SetNextControlName(r.Id);
        var editing = GUI.GetNameOfFocusedControl() == r.Id;
        var shown = editing && r.Typed != null ? r.Typed : Show(r, entry.BoxedValue!);
        var typed = GUILayout.TextField(shown, GUILayout.Width(80));

        // Held while focused, so a half typed "0.5" is not snapped to the slider
        // on the next frame. The slider above follows back once the field loses
        // focus or parses cleanly.
        if (typed != shown)
        {
            r.Typed = typed;
            // keepTyped makes Set leave Typed in place, so the field keeps showing the exact text
            // being typed.
            if (ConfigUi.TryParseTyped(typed, r.IsInt, out var parsed)) Set(w, r, parsed, keepTyped: true);
        }
        else if (!editing)
        {
            // Once focus leaves and the text is untouched, the field goes back to showing the
            // stored value.
            r.Typed = null;
        }
    }

    static string Show(Row r, object value)
    {
        if (r.IsInt) return Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        // Shows up to three decimals with no trailing zeros: 0.12345 shows as "0.123" and 2.0 as
        // "2".
        if (r.IsFloat) return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture);
        if (r.IsBool) return (bool)value ? "on" : "off";
        if (r.IsEnum) return ConfigUi.Pretty(value.ToString()!);
        // An empty or null string appears as the word "empty", for example in the default hint.
        return value as string is { Length: > 0 } s ? s : "empty";
    }

    void Set(Watch w, Row r, object value, bool keepTyped = false)
    {
        var entry = r.Entry;
        // Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
        if (r.IsInt) value = Convert.ToInt32(Convert.ToDouble(value, CultureInfo.InvariantCulture));
        else if (entry.SettingType == typeof(float)) value = Convert.ToSingle(value, CultureInfo.InvariantCulture);
        else if (entry.SettingType == typeof(double)) value = Convert.ToDouble(value, CultureInfo.InvariantCulture);

        // Compared after conversion, so a value that is already stored returns early and does not
        // mark the window dirty.
        if (Equals(entry.BoxedValue, value)) return;
        if (!keepTyped) r.Typed = null;

        // These three go through Watch rather than straight to the file.
        if (ReferenceEquals(entry, SwConfig.ModFriendly)) w.SetModFriendly((bool)value);
        else if (ReferenceEquals(entry, SwConfig.NoKicking)) w.SetNoKicking((bool)value);
        else if (ReferenceEquals(entry, SwConfig.GroundFlyers)) w.SetGroundFlyers((bool)value);
        else entry.BoxedValue = value;

        // Called directly as well as through SettingChanged, so the delayed save is scheduled for
        // every path that gets here.
        MarkDirty();
    }

    void ResetVisible(Watch w)
    {
        var n = 0;
        foreach (var r in _rows)
        {
            // Resets go through Set, so settings that route through Watch are reset through it
            // too, and only visible changed rows are counted.
            if (!Visible(r) || IsDefault(r)) continue;
            Set(w, r, r.Entry.DefaultValue);
            n++;
        }

        // The log line names the scope, for example: Config: 1 setting set back to default (Cat)
        // (search "x").
        var scope = _category == ConfigUi.All ? "" : $" ({_category})";
        scope += _filter.Length > 0 ? $" (search \"{_filter}\")" : "";
        EvidenceLog.Line($"Config: {n} setting{(n == 1 ? "" : "s")} set back to default{scope}");
    }

    sealed class Row
    {
        public ConfigEntryBase Entry = null!;
        public string Section = null!;
        public string Key = null!;
        public string Category = null!;
        public string Label = null!;
        public string Description = null!;
        public string Id = null!;
        /// <summary>
        /// CategoryIndex and Order together fix the row order: category position first, then the
        /// order the entries were enumerated.
        /// </summary>
        public int CategoryIndex;
        public int Order;
        public bool IsBool, IsInt, IsFloat, IsEnum, IsString;
        /// <summary>
        /// The slider's ends, from ConfigUi.Range or from the entry's acceptable range. They are
        /// only used for int and float rows.
        /// </summary>
        public double Min, Max;

        // What is in the number field while it has focus, so that a half typed
        // value is not fought by the slider above it.
        public string? Typed;
    }
}
