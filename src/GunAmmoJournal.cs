/*
 * Persists the remaining ammo of each gun slot in a JSON companion file tied to one native save
 * identity, with one file per hashed identity. Select must run first: it loads and validates the
 * file, migrates the schema 1 layout after backing it up, and sets the identity that Read, Commit
 * and CaptureRecovery depend on. Every write goes to a .pending file that is flushed to disk. That
 * file then replaces the target, keeping a .previous copy, and is read back before memory changes.
 */
namespace ChaosNight;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

// One recovery record for native QuotaGun slots. Schema 1 stores the
// older magazine format and is migrated on load; schema 2 is current.
[Serializable]
  internal sealed class GunAmmoFile
{
  public string Save;
  public int Schema = 2;
  public List<GunAmmoEntry> Entries = new List<GunAmmoEntry>();
}

[Serializable]
  internal sealed class GunAmmoEntry
{
  public string Slot;
  public int Ammo;
}

internal sealed class GunAmmoJournal
{
  readonly string directory;
  readonly Dictionary<string, int> values = new Dictionary<string, int>();
  string save, path;

  public GunAmmoJournal(string root)
  {
    directory = Path.Combine(root, "ChaosNight", "magazines");
  }

  public void Select(string identity)
  {
    if (string.IsNullOrEmpty(identity) || identity.Length > 512)
      throw new InvalidDataException("Native gun save identity unavailable.");
    if (identity == save) return;
    // Clearing save before loading means a failed load leaves no identity selected, so Read and
    // Commit refuse until Select succeeds.
    values.Clear(); save = null;
    path = Path.Combine(directory, ChaosSave.Hash(identity) + ".json");
    if (File.Exists(path))
    {
      FileInfo info = new FileInfo(path);
      if (info.Length > 65536)
        throw new InvalidDataException("Magazine companion exceeds its limit.");
      GunAmmoFile file = ChaosJson.Read<GunAmmoFile>(File.ReadAllText(path));
      if (file == null || (file.Schema != 1 && file.Schema != 2) ||
          file.Save != identity || file.Entries == null || file.Entries.Count > 512)
        throw new InvalidDataException("Magazine companion does not match the native save.");
      foreach (GunAmmoEntry entry in file.Entries)
      {
        // Schema 1 allowed up to 15 rounds, and those counts are clamped to Capacity below. Any
        // duplicate slot name rejects the whole file.
        if (entry == null || string.IsNullOrEmpty(entry.Slot) || entry.Slot.Length > 64 ||
            entry.Ammo < 0 || entry.Ammo > (file.Schema == 1 ? 15 : Core.GunMagazine.Capacity) ||
            values.ContainsKey(entry.Slot))
          throw new InvalidDataException("Magazine companion contains invalid entries.");
        values.Add(entry.Slot, Math.Min(entry.Ammo, Core.GunMagazine.Capacity));
      }

      // The old file is copied into a uniquely named recovery folder, never overwriting an earlier
      // copy, before the migrated schema 2 text replaces it.
      if (file.Schema == 1)
      {
        GunAmmoFile migrated = new GunAmmoFile { Save = identity };
        foreach (string slot in values.Keys.OrderBy(k => k, StringComparer.Ordinal))
          migrated.Entries.Add(new GunAmmoEntry { Slot = slot, Ammo = values[slot] });
        string recovery = Path.Combine(directory, "recovery", "capacity-" + Core.GunMagazine.Capacity + "-" +
          DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(recovery);
        File.Copy(path, Path.Combine(recovery, "magazines.v1.json"), false);
        ReplaceFile(path, ChaosJson.Write(migrated));
      }
    }
    save = identity;
  }

  public int Read(string slot, int owned)
  {
    if (save == null || string.IsNullOrEmpty(slot) || owned <= 0 || owned > 512)
      throw new InvalidOperationException("Magazine save or ownership not selected.");
    // The prefix runs through the first colon, so slot 'rifle:1' scans every 'rifle:' key; each
    // suffix must be an ordinal from 0 to 511.
    string prefix = slot.Substring(0, slot.IndexOf(':') + 1);
    int inherited = Core.GunMagazine.Capacity, highestOwned = -1;
    foreach (KeyValuePair<string, int> pair in values)
    {
      if (!pair.Key.StartsWith(prefix, StringComparison.Ordinal)) continue;
      int ordinal;
      if (!int.TryParse(pair.Key.Substring(prefix.Length), out ordinal) || ordinal < 0 || ordinal >= 512)
        throw new InvalidDataException("Invalid purchased gun ordinal.");
      inherited = Math.Min(inherited, pair.Value);
      highestOwned = Math.Max(highestOwned, ordinal);
    }
    // When any stored ordinal under this prefix is at or above the owned count, the lowest stored
    // ammo among those keys is returned; 'rifle:0'=4 and 'rifle:2'=7 with owned 2 gives 4.
    // Otherwise the exact slot's value is used, or a full magazine if the slot was never stored.
    if (highestOwned >= owned) return inherited;
    int value;
    return values.TryGetValue(slot, out value) ? value : Core.GunMagazine.Capacity;
  }

  public void Commit(string slot, int ammo)
  {
    if (save == null || string.IsNullOrEmpty(slot) || slot.Length > 64 || ammo < 0 || ammo > Core.GunMagazine.Capacity ||
        (!values.ContainsKey(slot) && values.Count >= 512)) throw new InvalidDataException("Invalid magazine commit.");
    GunAmmoFile next = new GunAmmoFile { Save = save };
    // Existing entries are written in ordinal string order; a new slot is appended last.
    foreach (string existing in values.Keys.OrderBy(k => k, StringComparer.Ordinal))
      next.Entries.Add(new GunAmmoEntry { Slot = existing, Ammo = existing == slot ? ammo : values[existing] });
    if (!values.ContainsKey(slot)) next.Entries.Add(new GunAmmoEntry { Slot = slot, Ammo = ammo });
    string json = ChaosJson.Write(next);
    if (Encoding.UTF8.GetByteCount(json) > 65536) throw new InvalidDataException("Magazine companion exceeds its limit.");
    Directory.CreateDirectory(directory);
    string pending = path + ".pending";
    using (FileStream file = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
    {
      byte[] bytes = new UTF8Encoding(false).GetBytes(json);
      file.Write(bytes, 0, bytes.Length);
      // Flush(true) pushes the bytes to disk before the replace, so an interrupted write leaves
      // the previous file in place.
      file.Flush(true);
    }
    if (File.Exists(path)) File.Replace(pending, path, path + ".previous", true);
    else File.Move(pending, path);
    if (File.ReadAllText(path) != json) throw new IOException("Magazine readback failed.");
    // Memory is updated only after the file is confirmed, so a throw above leaves values matching
    // the last written file.
    values[slot] = ammo;
  }

  public Action CaptureRecovery()
  {
    if (save == null) throw new InvalidOperationException("Magazine recovery needs the selected native save.");
    string originalSave = save;
    string originalPath = path;
    // With no file yet, the captured state is an empty schema 2 file for this save.
    string original = File.Exists(path)
      ? File.ReadAllText(path)
      : ChaosJson.Write(new GunAmmoFile { Save = save });
    return delegate()
    {
      ReplaceFile(originalPath, original);
      // Clearing save defeats Select's early return, which forces the restored file to be reloaded
      // into values.
      save = null;
      Select(originalSave);
    };
  }

  public void StartFresh(string identity)
  {
    Select(identity);
    // Before the empty file is written, the current file and any .previous backup are copied to a
    // fresh recovery folder.
    if (File.Exists(path))
    {
      string recovery = Path.Combine(directory, "recovery", DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(recovery);
      File.Copy(path, Path.Combine(recovery, "magazines.json"), false);
      if (File.Exists(path + ".previous"))
        File.Copy(path + ".previous", Path.Combine(recovery, "magazines.previous.json"), false);
    }
    ReplaceFile(path, ChaosJson.Write(new GunAmmoFile { Save = identity }));
    values.Clear();
  }

  static void ReplaceFile(string destination, string json)
  {
    Directory.CreateDirectory(Path.GetDirectoryName(destination));
    string pending = destination + ".pending";
    using (FileStream file = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None))
    {
      byte[] bytes = new UTF8Encoding(false).GetBytes(json);
      file.Write(bytes, 0, bytes.Length);
      file.Flush(true);
    }
    if (File.Exists(destination)) File.Replace(pending, destination, destination + ".previous", true);
    else File.Move(pending, destination);
    if (File.ReadAllText(destination) != json) throw new IOException("Magazine recovery readback failed.");
  }
}
