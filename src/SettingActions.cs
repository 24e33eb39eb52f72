using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
  // Lets a button do something you can already do: flip an on and off setting, or step a number up or
  // down. It works off CysaRa's own settings rather than a list, so anything you add later can
  // be a target.
  internal static class SettingActions
  {
    internal sealed class Change
    {
      public string Section;
      public string Key;
      public bool Toggle;   // false means step
      public double Amount; // how far to step
      public string Full => Section + "/" + Key;
    }

    // What the server lets people change in general, set from its own config. A setting a player
    // changes on their own radial only ever changes their own copy, so there is nothing to guard
    // for that.
    internal static Synced<string> AllowedSettings;

    static bool Remote => ZNet.instance != null && !ZNet.instance.IsServer();

    internal static bool IsSettingAction(string target) =>
      target.StartsWith("toggle:", StringComparison.OrdinalIgnoreCase) ||
      target.StartsWith("step:", StringComparison.OrdinalIgnoreCase);

    // toggle:Section/Key, or step:Section/Key, 2 - Player/Diving breath seconds, 5.
    internal static Change Parse(string source, string label, string target)
    {
      bool toggle = target.StartsWith("toggle:", StringComparison.OrdinalIgnoreCase);
      // Skips past "toggle:" (7 characters) or "step:" (5); this holds only while IsSettingAction
      // has already matched one of the two prefixes.
      string body = target.Substring(toggle ? 7 : 5).Trim();
      double amount = 0;
      if (!toggle)
      {
        // The last comma is used, so a key that itself holds a comma still parses, like "A/B, C,
        // 5".
        int comma = body.LastIndexOf(',');
        // Zero, NaN and infinity are turned away, because a step that moves nothing or gives a
        // non-number would be useless or would spoil the saved value.
        if (comma < 0 || !double.TryParse(body.Substring(comma + 1).Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out amount) || amount == 0 || double.IsNaN(amount) || double.IsInfinity(amount))
        {
          Plugin.Log.LogWarning(source + ": " + label + " needs an amount after a comma, like step: 2 - Player/Diving breath seconds, 5 or , -5.");
          return null;
        }
        body = body.Substring(0, comma).Trim();
      }

      ConfigEntryBase entry = Find(body);
      if (entry == null)
      {
        Plugin.Log.LogWarning(source + ": " + label + " points at " + body + ", which isn't a CysaRa setting. Write it as Section/Key, like 1 - Quality of Life/Show grow timers.");
        return null;
      }
      Type type = entry.SettingType;
      if (toggle && type != typeof(bool))
      {
        Plugin.Log.LogWarning(source + ": " + label + " can only toggle an on or off setting, and " + entry.Definition.Key + " isn't one. Use step: for numbers.");
        return null;
      }
      if (!toggle && type != typeof(int) && type != typeof(float) && type != typeof(double))
      {
        Plugin.Log.LogWarning(source + ": " + label + " can only step a number setting, and " + entry.Definition.Key + " isn't one.");
        return null;
      }
      // Secret settings are refused without a warning, so the log never names them.
      if (Plugin.IsSecret(entry.Definition.Section, entry.Definition.Key))
        return null;
      return new Change { Section = entry.Definition.Section, Key = entry.Definition.Key, Toggle = toggle, Amount = amount };
    }

    // Works on the Section/Key spelling; the section may be left out when only one setting has that key.
    static ConfigEntryBase Find(string text)
    {
      ConfigFile file = Plugin.Settings;
      if (file == null || text.Length == 0)
        return null;
      int slash = text.IndexOf('/');
      // A slash at position 0 counts as no section, so "/Key" is looked up by the key alone.
      string section = slash > 0 ? text.Substring(0, slash).Trim() : null;
      string key = slash > 0 ? text.Substring(slash + 1).Trim() : text.Trim();

      ConfigEntryBase found = null;
      int matches = 0;
      foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in file)
      {
        if (!string.Equals(pair.Key.Key, key, StringComparison.OrdinalIgnoreCase))
          continue;
        if (section != null && !string.Equals(pair.Key.Section, section, StringComparison.OrdinalIgnoreCase))
          continue;
        found = pair.Value;
        matches++;
      }
      // A key that appears in more than one section gives no match, so the setting has to be
      // written with its section rather than one being picked at random.
      return matches == 1 ? found : null;
    }

    static ConfigEntryBase EntryOf(Change change)
    {
      ConfigFile file = Plugin.Settings;
      ConfigDefinition definition = new ConfigDefinition(change.Section, change.Key);
      if (file == null || !file.ContainsKey(definition))
        return null;
      return file[definition];
    }

    internal static bool Listed(string section, string key)
    {
      // The list can be split by commas, semicolons or new lines; a missing list reads as empty,
      // which allows nothing.
      foreach (string raw in (AllowedSettings == null ? "" : AllowedSettings.Value ?? "").Split(',', ';', '\n', '\r'))
      {
        string one = raw.Trim();
        if (one.Length == 0)
          continue;
        // An entry may name Section/Key or just the key, and a bare key lets that key through in
        // every section.
        if (string.Equals(one, section + "/" + key, StringComparison.OrdinalIgnoreCase) || string.Equals(one, key, StringComparison.OrdinalIgnoreCase))
          return true;
      }
      return false;
    }

    internal static bool ServerAllows(string section, string key)
    {
      try
      {
        ConfigFile file = Plugin.Settings;
        // Only settings that are synced and listed, and are bool or number types, are reported as
        // changeable. Any error while checking counts as a refusal.
        if (file == null || Plugin.IsSecret(section, key) || !ConfigSync.IsSynced(section + "/" + key) || !Listed(section, key))
          return false;
        ConfigDefinition definition = new ConfigDefinition(section, key);
        if (!file.ContainsKey(definition))
          return false;
        Type type = file[definition].SettingType;
        return type == typeof(bool) || type == typeof(int) || type == typeof(float) || type == typeof(double);
      }
      catch (Exception) { return false; }
    }

    static bool AdminHere() => AdminPanel.LocalAdmin() && AdminLock.LocalAllowed();

    internal static bool MayChange(Change change)
    {
      if (Plugin.IsSecret(change.Section, change.Key))
        return false;
      // Off a server, or for a setting that is not synced, only the local copy changes, so no
      // permission is needed.
      if (!Remote || !ConfigSync.IsSynced(change.Full))
        return true;
      return AdminHere() || Listed(change.Section, change.Key);
    }

    // What the synced value works out to, so a button steps from where the server says things are.
    static string Current(Change change, ConfigEntryBase entry)
    {
      // When the synced value is not yet known, the local file value is used instead.
      if (ConfigSync.IsSynced(change.Full))
        return ConfigSync.EffectiveValue(change.Full) ?? entry.GetSerializedValue();
      return entry.GetSerializedValue();
    }

    // What a setting is really in effect: an option the server says to follow shows the server's
    // value rather than the leftover one on the player's own file.
    static string Shown(Change change, ConfigEntryBase entry)
    {
      // For options, the server's value comes first, so a label shows what is really in effect
      // rather than the player's own file.
      if (ConfigSync.IsOption(change.Full))
        return ConfigSync.OptionEffectiveValue(change.Full) ?? entry.GetSerializedValue();
      return Current(change, entry);
    }

    // What a setting reads as, so a label can name the new value.
    internal static string Pretty(Type type, string value)
    {
      string raw = value ?? "";
      if (type == typeof(bool))
        return Loc.T(string.Equals(raw.Trim(), "true", StringComparison.OrdinalIgnoreCase) ? "feata_on" : "feata_off");
      return raw;
    }

    // What a setting is switched to right now, for a label that shows it.
    internal static string ValueText(Change change)
    {
      ConfigEntryBase entry = EntryOf(change);
      return entry == null ? "" : Pretty(entry.SettingType, Shown(change, entry));
    }

    // Whether a toggle is on, so its button can show ticked or not.
    internal static bool IsOn(Change change)
    {
      ConfigEntryBase entry = EntryOf(change);
      return entry != null && entry.SettingType == typeof(bool) && string.Equals(Shown(change, entry), "true", StringComparison.OrdinalIgnoreCase);
    }

    static string Next(Change change, ConfigEntryBase entry)
    {
      Type type = entry.SettingType;
      // Read the value in effect, so steps recorded for a synced setting start from where everyone
      // really is and not from the leftover local file.
      object current = TomlTypeConverter.ConvertToValue(Current(change, entry), type);
      object value;
      if (change.Toggle)
        value = !(bool)current;
      else if (type == typeof(int))
      {
        // A fractional step on a whole-number setting is rounded, and one that would round to zero
        // becomes a step of one in its direction, so 0.4 still moves by 1 and -0.4 by -1.
        long whole = (long)Math.Round(change.Amount);
        if (whole == 0) whole = change.Amount > 0 ? 1 : -1;
        // The sum is taken as a long and then clamped, so stepping 2147483647 up by 5 stays at
        // int.MaxValue and does not wrap to a negative number.
        value = (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (int)current + whole));
      }
      else if (type == typeof(float))
        value = (float)Math.Round((float)current + change.Amount, 4);
      else
        value = Math.Round((double)current + change.Amount, 6);

      // Clamps to the setting's acceptable values, so a button cannot push a setting past its range.
      if (entry.Description != null && entry.Description.AcceptableValues != null)
        value = entry.Description.AcceptableValues.Clamp(value);
      // The value is written back as text through the setting's own converter, so the saved form
      // matches what BepInEx would write itself.
      return TomlTypeConverter.ConvertToString(value, type);
    }

    internal static void Run(Change change)
    {
      Player me = Player.m_localPlayer;
      if (me == null)
        return;
      ConfigEntryBase entry = EntryOf(change);
      if (entry == null || Plugin.IsSecret(change.Section, change.Key))
      {
        me.Message(MessageHud.MessageType.Center, Loc.T("radialkeys_no_setting", change.Key), 0, null);
        return;
      }
      string wanted = Next(change, entry);

      // A synced setting on a client is never written locally; the new value goes to the server as
      // a request, and the local file is left alone until the server sends values back.
      if (Remote && ConfigSync.IsSynced(change.Full))
      {
        if (!AdminHere() && !Listed(change.Section, change.Key))
        {
          Plugin.Log.LogInfo("Setting action: refused " + change.Full + ", it's a server setting and the server hasn't allowed it.");
          me.Message(MessageHud.MessageType.Center, Loc.T("radialkeys_refused", change.Key), 0, null);
          return;
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        if (server == null || ZRoutedRpc.instance == null)
        {
          me.Message(MessageHud.MessageType.Center, Loc.T("panel_no_server"), 0, null);
          return;
        }
        // The fields are written in a fixed order (tag, section, key, value), and the server side
        // must read them in that same order.
        ZPackage package = new ZPackage();
        package.Write("cysara");
        package.Write(change.Section);
        package.Write(change.Key);
        package.Write(wanted);
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_AdminSet2", package);
        // The message says the change was asked for, not made, because the server may still turn
        // it down.
        me.Message(MessageHud.MessageType.Center, Loc.T("radialkeys_asked", new object[] { change.Key, Pretty(entry.SettingType, wanted) }), 0, null);
        return;
      }

      entry.SetSerializedValue(wanted);
      // When the file does not save on every set, it is saved here so the change outlives the
      // session.
      if (!entry.ConfigFile.SaveOnConfigSet)
        entry.ConfigFile.Save();
      // Only the host pushes, and only for synced settings, so every connected player picks up the
      // new value straight away.
      if (ZNet.instance != null && ZNet.instance.IsServer() && ConfigSync.IsSynced(change.Full))
        ConfigSync.PushToEveryone();
      string now = Loc.T("radialkeys_now", new object[] { change.Key, Pretty(entry.SettingType, entry.GetSerializedValue()) });
      // An option the server leads says so: the change only lasts until the next look from
      // the server.
      if (ConfigSync.IsOption(change.Full) && ConfigSync.OptionFollowsServer(change.Full))
        now += " " + Loc.T("radialkeys_server_decides");
      Plugin.Log.LogInfo("Setting action: " + change.Full + " is now " + entry.GetSerializedValue() + ".");
      me.Message(MessageHud.MessageType.Center, now, 0, null);
    }
  }
}
