/*
 * Keeps per-scope, per-formula VFX style overrides in a JSON document that is loaded once and
 * rewritten on every change. Load reads the file if it exists and falls back to an empty document
 * when the file is damaged. The constructor drops entries that lack a scope or a style, so lookups
 * can dereference entries without null checks. TryGet and Set work on the in-memory list, and each
 * stored change ends with a save through a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using IxdeZa.Vfx;

namespace IxdeZa.Bootstrap
{
    /// <summary>Cosmetic-only per-form ability VFX styles, saved in the player's IxdeZa folder.</summary>
    public sealed class IxdeZaSkillVfxStore
    {
        public const int MaxEntries = 512;
        private readonly string _path;
        private readonly Document _document;

        private IxdeZaSkillVfxStore(string path, Document? document)
        {
            _path = path;
            _document = document ?? new Document();
            _document.entries ??= new List<Entry>();
            _document.entries.RemoveAll(e => e is null || e.style is null || String.IsNullOrEmpty(e.scope));
        }

        public static string DefaultPath
        {
            get => Path.Combine(Application.persistentDataPath, "IxdeZa", "Cosmetic", "skill-vfx-styles.json");
        }

        public static IxdeZaSkillVfxStore Load(string? path = null)
        {
            path ??= DefaultPath;
            Document? document = null;
            try
            {
                if (File.Exists(path)) document = JsonUtility.FromJson<Document>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                // Cosmetic only: a damaged file falls back to defaults and is replaced on the next save.
                Debug.LogWarning("IxdeZa skill VFX styles could not be read; using automatic looks. " + e.Message);
            }
            return new IxdeZaSkillVfxStore(path, document);
        }

        /// <summary>True when a style is stored; the returned style is the clamped form.</summary>
        public bool TryGet(string scope, ulong formula, out VfxSkillStyle? style)
        {
            style = null;
            // Set keeps at most one entry per scope and formula, so the first match is the only
            // one.
            var entry = _document.entries.Find(e => e.scope == scope && e.formula == formula);
            if (entry is null) return false;
            style = entry.style.Clamped();
            return true;
        }

        /// <summary>Pass null to revert <paramref name="scope"/>/<paramref name="formula"/> to automatic.</summary>
        public void Set(string scope, ulong formula, VfxSkillStyle? style)
        {
            // An empty scope is ignored without saving, which keeps to the constructor's rule that
            // stored entries always have a scope.
            if (String.IsNullOrEmpty(scope)) return;

            // Removing first keeps each scope and formula pair unique and moves an updated entry
            // to the end, away from the oldest-first trim below.
            _document.entries.RemoveAll(e => e.scope == scope && e.formula == formula);
            if (style is not null)
            {
                _document.entries.Add(new Entry { scope = scope, formula = formula, style = style.Clamped() });
                // Over the cap, the oldest entries at the front are dropped; with 513 entries,
                // index 0 goes.
                if (_document.entries.Count > MaxEntries)
                    _document.entries.RemoveRange(0, _document.entries.Count - MaxEntries);
            }
            Save();
        }

        private void Save()
        {
            // Batchmode/headless default builds stay inert; an explicit path may still be written.
            if (Application.isBatchMode && _path == DefaultPath) return;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The whole document goes to a side file first, so a failed write leaves the old
                // file untouched. Only then is the old file deleted and the side file moved into
                // its place.
                var temp = _path + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(_document, true));
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(temp, _path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("IxdeZa skill VFX styles could not be saved: " + e.Message);
            }
        }

        [Serializable]
        private sealed class Entry
        {
            public string scope;
            public ulong formula;
            public VfxSkillStyle style;
        }

        [Serializable]
        private sealed class Document
        {
            public int version = 1;
            public List<Entry> entries = new List<Entry>();
        }
    }
}
