/*
 * Records in-game review marks on generated structures into a shared Markdown ledger and reads
 * open marks back. Pick turns the player's aim into a structure index, using an optional terrain
 * hit plus an eye ray, together with Contains, Volume and the RayEntersBox slab test. Format
 * builds one ledger entry from the auto-filled lines of Context and the player's note. Append
 * validates the input, creates the file with Header on first use and appends that entry. OpenNotes
 * parses the same heading layout that Format writes, so the two must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// One reviewable structure for the in-game mark-point (F8). Positions are
    /// inclusive cell bounds; the player never edits coordinates, the game
    /// resolves where the player is looking into one of these boxes.
    /// </summary>
    public sealed class IxdeZaReviewableStructure
    {
        /// <summary>
        /// Key appears in every ledger heading, and OpenNotes matches it exactly between the open
        /// mark and the following ' · '.
        /// </summary>
        public string Key = "";
        public string Site = "";
        public string Name = "";
        public string World = "";
        public string Biome = "";
        public string Kind = "";
        public string Purpose = "";
        public string Placement = "";
        public string Tool = "";
        /// <summary>
        /// Origin is the lowest corner cell and Size the extent on each axis. The Arrival cell is
        /// only reported by Context and plays no part in picking.
        /// </summary>
        public int OriginX;
        public int OriginY;
        public int OriginZ;
        public int SizeX;
        public int SizeY;
        public int SizeZ;
        public int ArrivalX;
        public int ArrivalY;
        public int ArrivalZ;

        /// <summary>Cells in the box; small boxes win when boxes overlap.</summary>
        public long Volume
        {
            // Computed in long so that large boxes cannot overflow int. For example, 10×5×4 gives
            // 200 cells, and Pick uses this value to prefer the smaller of two overlapping boxes.
            get { return (long)SizeX * SizeY * SizeZ; }
        }

        public bool Contains(int x, int y, int z)
        {
            // The upper bound is exclusive, so a box at origin 0 with size 4 covers cells 0 to 3.
            // A zero or negative size contains nothing.
            return x >= OriginX && x < OriginX + SizeX
                && y >= OriginY && y < OriginY + SizeY
                && z >= OriginZ && z < OriginZ + SizeZ;
        }
    }

    /// <summary>
    /// What the player is looking at when placing a review mark.
    /// </summary>
    public sealed class IxdeZaStructureReviewView
    {
        /// <summary>
        /// HasCell says whether CellX/Y/Z hold a terrain hit. When it is false, Context ignores the
        /// cell fields.
        /// </summary>
        public bool HasCell;
        public int CellX;
        public int CellY;
        public int CellZ;
        public string Block = "";
        public float PlayerX;
        public float PlayerY;
        public float PlayerZ;
        public float Yaw;
        public string Screenshot = "";
        public string Source = "";
    }

    /// <summary>
    /// In-game review marks (F8 looks at a structure, types a fault, Enter).
    ///
    /// Same ledger as the Content Manager marks: Docs/ContentReview/
    /// ContentReviews.md under the placed open item, category Công trình. Pure
    /// functions (resolve, format, append) stay testable without the game.
    /// </summary>
    public static class IxdeZaInGameStructureReviews
    {
        public const string RepositoryPath = "Docs/ContentReview/ContentReviews.md";
        public const string CategoryStructures = "Công trình";
        public const string Approved = "Đã duyệt";

        /// <summary>
        /// Approved is the only kind that writes a done mark, and the only one allowed an empty
        /// note.
        /// </summary>
        public static readonly string[] Kinds = new[]
        {
            "Cần rà soát",
            "Lỗi",
            "Thiếu",
            "Nâng cấp",
            "Sửa chữa",
            "Mô tả sai / thiếu",
            Approved,
        };

        public static readonly string[] Agents = new[] { "Claude", "Codex", "Ai cũng được" };

        /// <summary>
        /// Each entry heading starts with one of these marks. OpenNotes collects only entries that
        /// still carry OpenMark.
        /// </summary>
        private const string OpenMark = "[Mở]";
        private const string DoneMark = "[Xong]";
        private const string NoteLine = "- Ghi chú: ";

        /// <summary>
        /// Written once, as the opening text of a new ledger file. An existing file is only ever
        /// appended to.
        /// </summary>
        public const string Header =
            "# Rà soát nội dung\n\n" +
            "Ghi từ Content Manager (Tools > IxdeZa, tab Kho nội dung) và từ trong " +
            "game (F8 nhìn vào công trình). Mỗi mục nêu nội dung, loại vấn đề, agent được " +
            "giao (Claude, Codex hoặc ai cũng được) và mọi thông tin để tìm ra nó. Nội dung " +
            "sinh bằng tool (công trình, thảm ...) thì sửa tool rồi chạy lại, không sửa file " +
            ".Generated.cs. Làm xong thì đổi [Mở] thành [Xong].\n\n" +
            "Agent làm lần lượt bằng hàng đợi: `python Tools/ContentReviewQueue.py next " +
            "--agent Claude` (hoặc Codex) để lấy mục kế, sửa, rồi " +
            "`python Tools/ContentReviewQueue.py done <số> --note \"đã sửa gì\"`; `list` để " +
            "xem cả hàng đợi.\n";

        /// <summary>
        /// Index of the structure under the player's aim: only a hit inside a
        /// structure box counts. The terrain ray picks the nearest such hit;
        /// when the ray ends in terrain outside every box (rock overhanging a
        /// gorge, cliff face, actual ground), the portal is used instead — but
        /// only when it is at least as near as that terrain, so anything you
        /// actually see in front is what gets marked. With no terrain cell at
        /// all, the portal alone counts.
        /// </summary>
        public static int Pick(
            IReadOnlyList<IxdeZaReviewableStructure> structures,
            float eyeX,
            float eyeY,
            float eyeZ,
            float dirX,
            float dirY,
            float dirZ,
            float reach,
            bool hasCell,
            int cellX,
            int cellY,
            int cellZ,
            float cellDistance)
        {
            // A null or empty list yields -1, the same result as aiming at nothing.
            if (structures == null || structures.Count == 0)
            {
                return -1;
            }

            int best = -1;
            // A terrain cell inside one or more boxes settles the pick at once. The smallest
            // containing box wins, and on equal volumes the earliest one in the list, because only
            // a strictly smaller volume replaces it.
            if (hasCell)
            {
                for (int i = 0; i < structures.Count; i++)
                {
                    IxdeZaReviewableStructure structure = structures[i];
                    if (structure == null || !structure.Contains(cellX, cellY, cellZ))
                    {
                        continue;
                    }

                    if (best < 0 || structure.Volume < structures[best].Volume)
                    {
                        best = i;
                    }
                }

                if (best >= 0)
                {
                    return best;
                }
            }

            // Ray hits are accepted up to 8 units beyond the terrain hit, capped by reach. With
            // reach 64 and cellDistance 10, entries up to 18 count; with reach 12 and cellDistance
            // 10, only up to 12. Without a terrain cell, anything within reach counts.
            float terrain = hasCell ? Math.Min(reach, cellDistance + 8f) : reach;
            float nearest = float.MaxValue;
            for (int i = 0; i < structures.Count; i++)
            {
                IxdeZaReviewableStructure structure = structures[i];
                float entry;
                if (structure == null || !RayEntersBox(
                    eyeX, eyeY, eyeZ, dirX, dirY, dirZ,
                    structure.OriginX,
                    structure.OriginY,
                    structure.OriginZ,
                    structure.OriginX + structure.SizeX,
                    structure.OriginY + structure.SizeY,
                    structure.OriginZ + structure.SizeZ,
                    out entry))
                {
                    continue;
                }

                // best is still -1 at this point, because a containing box would already have
                // returned above.
                if (entry > terrain)
                {
                    continue;
                }

                // The nearest entry wins, and an exact tie goes to the smaller box. An eye inside
                // a box gives entry 0, so that box beats every box ahead of the player.
                if (entry < nearest || (entry == nearest && best >= 0
                    && structure.Volume < structures[best].Volume))
                {
                    nearest = entry;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>Slab test against an inclusive box; entry distance when it hits.</summary>
        public static bool RayEntersBox(
            float ox,
            float oy,
            float oz,
            float dx,
            float dy,
            float dz,
            float minX,
            float minY,
            float minZ,
            float maxX,
            float maxY,
            float maxZ,
            out float entry)
        {
            // near starts at 0, so intersections behind the eye are clipped off. A box lying
            // wholly behind the eye leaves far below near and misses.
            entry = 0f;
            float near = 0f;
            float far = float.MaxValue;
            // Each axis narrows the shared [near, far] interval, and the ray hits only if the
            // interval is still non-empty after all three axes.
            if (!Slab(ox, dx, minX, maxX, ref near, ref far)
                || !Slab(oy, dy, minY, maxY, ref near, ref far)
                || !Slab(oz, dz, minZ, maxZ, ref near, ref far))
            {
                return false;
            }

            entry = near;
            return true;
        }

        private static bool Slab(float origin, float direction, float min, float max, ref float near, ref float far)
        {
            // A ray parallel to this axis never crosses its planes, so it hits only if the origin
            // already lies inside the slab. The threshold also keeps the code from dividing by a
            // near-zero value.
            if (Math.Abs(direction) < 1e-8f)
            {
                return origin >= min && origin <= max;
            }

            float t1 = (min - origin) / direction;
            float t2 = (max - origin) / direction;
            // With a negative direction the max plane is met first, so the pair is swapped to keep
            // t1 as the entry distance.
            if (t1 > t2)
            {
                float swap = t1;
                t1 = t2;
                t2 = swap;
            }

            if (t1 > near)
            {
                near = t1;
            }

            if (t2 < far)
            {
                far = t2;
            }

            // Equality still counts as a hit, so a ray that grazes an edge or a corner enters the
            // box.
            return near <= far;
        }

        public static string Format(
            IxdeZaReviewableStructure structure,
            IxdeZaStructureReviewView view,
            string kind,
            string agent,
            string note,
            DateTime when)
        {
            if (structure == null)
            {
                throw new ArgumentNullException("structure");
            }

            StringBuilder builder = new StringBuilder();
            // The heading reads '## mark key · kind · agent · timestamp'. The timestamp uses the
            // invariant culture, so it has the same form under any machine locale.
            builder.Append("\n## ").Append(kind == Approved ? DoneMark : OpenMark)
                .Append(' ').Append(structure.Key).Append(" · ").Append(kind).Append(" · ")
                .Append(agent).Append(" · ")
                .Append(when.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
                .Append('\n');
            // Each context line becomes a Markdown list item placed before the note.
            foreach (string line in Context(structure, view))
            {
                builder.Append("- ").Append(line).Append('\n');
            }

            // The note goes last. Indent indents its continuation lines so a multi-line note stays
            // inside its list item, and a null note becomes empty.
            builder.Append(NoteLine).Append(Indent(note)).Append('\n');
            return builder.ToString();
        }

        /// <summary>Auto-filled facts of a placed mark, shared by the ledger and the player's own copy.</summary>
        public static List<string> Context(
            IxdeZaReviewableStructure structure,
            IxdeZaStructureReviewView view)
        {
            List<string> lines = new List<string>();
            // Shows the name with the key in parentheses, or the key alone when no name is set.
            lines.Add("Mục: " + (string.IsNullOrEmpty(structure.Name)
                ? structure.Key
                : structure.Name + " (" + structure.Key + ")") + " · Công trình");
            // A null view is allowed throughout Context. Here it only drops the source suffix.
            lines.Add("Nguồn: đánh dấu trong game" + (view != null && !string.IsNullOrEmpty(view.Source)
                ? " (" + view.Source + ")" : ""));
            // The world/biome/kind line appears only when World or Kind is set; a Biome on its own
            // does not add it. Missing parts print as a dash through Or.
            if (!string.IsNullOrEmpty(structure.World) || !string.IsNullOrEmpty(structure.Kind))
            {
                lines.Add("Thế giới: " + Or(structure.World)
                    + " · Biome: " + Or(structure.Biome)
                    + " · Loại: " + Or(structure.Kind));
            }

            if (!string.IsNullOrEmpty(structure.Purpose))
            {
                // OneLine joins multi-line text with ' · ' so that the fact stays a single list
                // item.
                lines.Add("Để làm gì: " + OneLine(structure.Purpose));
            }

            if (!string.IsNullOrEmpty(structure.Placement))
            {
                lines.Add("Vị trí sinh: " + OneLine(structure.Placement));
            }

            if (!string.IsNullOrEmpty(structure.Tool))
            {
                lines.Add("Sửa ở: " + structure.Tool + " (chạy lại tool để sinh " +
                    "file .Generated.cs)");
            }

            // Built from Invariant pieces so that the integers never pick up locale-specific
            // formatting.
            lines.Add(Invariant(
                $"Nơi đặt: {Or(structure.Site)} · góc bản vẽ ({structure.OriginX}, ") +
                Invariant($"{structure.OriginY}, {structure.OriginZ}) · cỡ {structure.SizeX}×") +
                Invariant($"{structure.SizeY}×{structure.SizeZ} · lối vào ({structure.ArrivalX}, ") +
                Invariant($"{structure.ArrivalY}, {structure.ArrivalZ})"));
            if (view != null)
            {
                if (view.HasCell)
                {
                    string blueprint = Invariant($"Ô đang nhìn: ({view.CellX}, ") +
                        Invariant($"{view.CellY}, {view.CellZ})");
                    // Inside the box, the cell is also given relative to the origin. For example,
                    // origin (100, 20, 50) and cell (103, 21, 52) give (3, 1, 2).
                    if (structure.Contains(view.CellX, view.CellY, view.CellZ))
                    {
                        blueprint += Invariant(
                            $" · trong bản vẽ ({view.CellX - structure.OriginX}, ") +
                            Invariant($"{view.CellY - structure.OriginY}, ") +
                            Invariant($"{view.CellZ - structure.OriginZ})");
                    }
                    else
                    {
                        blueprint += " · ngoài hộp công trình";
                    }

                    if (!string.IsNullOrEmpty(view.Block))
                    {
                        blueprint += " · khối " + view.Block;
                    }

                    lines.Add(blueprint);
                }

                // Positions are rounded to at most one decimal and yaw to whole degrees. For
                // example, 12.34 prints as 12.3 and 12.0 as 12.
                lines.Add(Invariant(
                    $"Người chơi đứng: ({view.PlayerX:0.#}, ") +
                    Invariant($"{view.PlayerY:0.#}, {view.PlayerZ:0.#}) · ") +
                    Invariant($"nhìn hướng {view.Yaw:0}°"));
                if (!string.IsNullOrEmpty(view.Screenshot))
                {
                    lines.Add("Ảnh: " + view.Screenshot);
                }
            }

            return lines;
        }

        public static void Append(
            string path,
            IxdeZaReviewableStructure structure,
            IxdeZaStructureReviewView view,
            string kind,
            string agent,
            string note,
            DateTime when)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("A review file is required.", "path");
            }

            // Only an Approved mark may have an empty note; every other kind must state what is
            // wrong.
            if (string.IsNullOrWhiteSpace(note) && kind != Approved)
            {
                throw new ArgumentException("A review needs its note.", "note");
            }

            // For a bare file name the directory is empty, so nothing is created and the file
            // lands in the working directory.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Uses UTF-8 without a byte-order mark, for both creating and appending. The ledger
            // text contains non-ASCII characters.
            UTF8Encoding utf8 = new UTF8Encoding(false);
            if (!File.Exists(path))
            {
                // The header is written only when the file is absent, so an existing ledger is
                // never overwritten.
                File.WriteAllText(path, Header, utf8);
            }

            File.AppendAllText(path, Format(structure, view, kind, agent, note, when), utf8);
        }

        /// <summary>Open notes of one structure, oldest first, for the player's own-copy list.</summary>
        public static List<string> OpenNotes(string path, string key)
        {
            List<string> notes = new List<string>();
            // A missing path, key or file returns an empty list instead of throwing.
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(key) || !File.Exists(path))
            {
                return notes;
            }

            // The marker ends in ' · ', so key 'A' does not match entries for 'AB'. Finished
            // entries are skipped because their headings start with DoneMark.
            string marker = "## " + OpenMark + ' ' + key + " · ";
            bool inside = false;
            string when = "";
            foreach (string line in File.ReadAllLines(path))
            {
                string trimmed = line.TrimEnd();
                // Every heading resets the state, so a note line is taken only when it follows a
                // matching open heading.
                if (trimmed.StartsWith("## ", StringComparison.Ordinal))
                {
                    inside = trimmed.StartsWith(marker, StringComparison.Ordinal);
                    if (inside)
                    {
                        string[] parts = trimmed.Substring(marker.Length).Split(new[] { " · " }, StringSplitOptions.None);
                        // The variable when receives the first ' · '-separated field after the
                        // key. In headings written by Format, that field is the kind.
                        when = parts.Length > 0 ? parts[0] : "";
                    }

                    continue;
                }

                if (inside && trimmed.StartsWith(NoteLine, StringComparison.Ordinal))
                {
                    notes.Add(when + ": " + trimmed.Substring(NoteLine.Length));
                    // Only the first note line of each entry is kept. The indented continuation
                    // lines of a multi-line note are not collected.
                    inside = false;
                }
            }

            return notes;
        }

        public static string FileSafe(string key)
        {
            StringBuilder builder = new StringBuilder();
            string text = key ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // Only ASCII letters and digits survive, and everything else, including accented
                // letters, becomes '-'. For example, 'Tower 3/B' gives 'Tower-3-B'.
                builder.Append(char.IsLetterOrDigit(ch) && ch < 128 ? ch : '-');
            }

            // Leading and trailing dashes are trimmed, so a null key or a key made only of symbols
            // yields an empty string.
            return builder.ToString().Trim('-');
        }

        private static string Or(string text)
        {
            return string.IsNullOrEmpty(text) ? "—" : text;
        }

        private static string OneLine(string text)
        {
            return (text ?? "").Replace("\r", "").Replace("\n", " · ");
        }

        private static string Indent(string text)
        {
            // Trims the note and indents each following line by two spaces. Carriage returns are
            // dropped, so CRLF and LF input give the same text.
            return (text ?? "").Trim().Replace("\r", "").Replace("\n", "\n  ");
        }

        private static string Invariant(FormattableString text)
        {
            return FormattableString.Invariant(text);
        }
    }
}
