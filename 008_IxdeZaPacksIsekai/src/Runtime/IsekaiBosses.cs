/*
 * Holds the data for three bosses (their moves, health phases and species) and a move picker that
 * makes a weighted random choice among moves that are in range and off cooldown. It also has plain
 * geometry hit tests for each move kind, and the dialogue and quest-step text tied to those
 * bosses. During a fight, the health share goes through PhaseAt to get a phase index; that index
 * and the distance go to Brain.Pick, and the chosen move must be passed back to Brain.Used so its
 * cooldown starts. The hit tests read Reach, Radius, Lines and Spread from the move. Static fields
 * initialize in text order, so each species field must stay above the Boss that uses it, and All
 * and Models must stay below the three bosses.
 */
using System;
using System.Collections.Generic;
using IxdeZa.Core.Content;
using IxdeZa.Packs.BuiltIn;

namespace IxdeZa.Packs.Isekai.Runtime
{
    /// <summary>
    /// Boss là một loài thú được nâng sức, cộng một bộ chọn đòn theo pha. Hình học của đòn được
    /// tính ngay đây, thuần dữ liệu, để test được mà không cần Unity.
    /// </summary>
    public static class IsekaiBosses
    {
        // ---------------- Data ----------------

        public enum MoveKind
        {
            /// <summary>
            /// The base kinds take values 0 to 4 in this order. Each alias below shares a value
            /// with one of them, so a switch cannot list both Sweep and Swipe as separate cases.
            /// </summary>
            Sweep, Slam, Charge, Fissure, Leap,
            // The names the boss fight uses for the same moves.
            Swipe = Sweep, Impact = Slam, Fissures = Fissure
        }

        /// <summary>
        /// The order matters: the quest-step lists and guidance compare steps with &gt;= and ==, so
        /// Unasked &lt; Hunt &lt; Slain &lt; Done decides which steps show as complete. Every alias
        /// folds into one of these four values.
        /// </summary>
        public enum HuntStep
        {
            Unasked, Hunt, Slain, Done,
            // The names the offline root's boss records use for the same steps.
            None = Unasked, Free = Unasked, Begun = Hunt, Accepted = Hunt, Dead = Slain, Completed = Done, Retained = Done
        }

        /// <summary>Một đòn. Sát thương và tình trạng mang ở đây.</summary>
        public sealed class Move
        {
            /// <summary>
            /// Stores the values as given, with two exceptions. Weight is raised to at least 1, so
            /// every move that passes the filters adds to Pick's total. A null causes array becomes
            /// an empty read-only list. Radius means different things by kind: SweepMeets treats it
            /// as a full cone angle in degrees, and FissureMeets uses it as a strip half-width.
            /// </summary>
            public Move(MoveKind kind, string name, string clip, float windup, float recover,
                int damage, float reach, float radius, float cooldown,
                float minRange, float maxRange, int minPhase, int weight,
                params IsekaiAfflictions.Cause[] causes)
            {
                Kind = kind;
                Name = name;
                Clip = clip;
                Windup = windup;
                Recover = recover;
                Damage = damage;
                Reach = reach;
                Radius = radius;
                Cooldown = cooldown;
                MinRange = minRange;
                MaxRange = maxRange;
                MinPhase = minPhase;
                // With the clamp, a weight of 0 or below still counts as 1 in the weighted draw.
                Weight = System.Math.Max(1, weight);
                Causes = Array.AsReadOnly(causes ?? Array.Empty<IsekaiAfflictions.Cause>());
            }

            public MoveKind Kind { get; }
            public string Name { get; }
            /// <summary>Clip Animator phát trong lúc vung, <b>tái dùng clip đã có</b> chứ không thêm state.</summary>
            public string Clip { get; }
            public float Windup { get; }
            public float Recover { get; }
            public int Damage { get; }
            public float Reach { get; }
            public float Radius { get; }
            public float Cooldown { get; }
            public float MinRange { get; }
            public float MaxRange { get; }
            public int MinPhase { get; }
            public int Weight { get; }
            public IReadOnlyList<IsekaiAfflictions.Cause> Causes { get; }
            /// <summary>
            /// Lines stays 1 and Spread stays 0 unless Fanned is called. In that default case
            /// FissureLines yields one line straight along the facing.
            /// </summary>
            public int Lines { get; private set; } = 1;
            public float Spread { get; private set; }
            /// <summary>
            /// Changes this instance in place and returns it, so it can be chained inside a field
            /// initializer. A line count below 1 becomes 1, while spread is stored unclamped in
            /// degrees.
            /// </summary>
            internal Move Fanned(int lines, float spread)
            {
                Lines = System.Math.Max(1, lines);
                Spread = spread;
                return this;
            }
        }

        /// <summary>
        /// Một pha: ngưỡng máu mà từ đó boss chuyển hình thái.
        /// </summary>
        public sealed class Phase
        {
            /// <summary>
            /// From is a health share; PhaseAt picks a phase when share &lt;= From. A null calls
            /// array becomes an empty list, so Calls is never null.
            /// </summary>
            public Phase(float from, string announce, float speedScale, float cooldownScale,
                bool shockwave, bool enraged, params IsekaiWildlife.Species[] calls)
            {
                From = from;
                Announce = announce;
                SpeedScale = speedScale;
                CooldownScale = cooldownScale;
                Shockwave = shockwave;
                Enraged = enraged;
                Calls = Array.AsReadOnly(calls ?? Array.Empty<IsekaiWildlife.Species>());
            }

            /// <summary>Ngưỡng máu tính bằng phần máu còn lại.</summary>
            public float From { get; }
            public string Announce { get; }
            public float SpeedScale { get; }
            public float CooldownScale { get; }
            public bool Shockwave { get; }
            public bool Enraged { get; }
            /// <summary>Đồng bọn triệu hồi khi chuyển pha.</summary>
            public IReadOnlyList<IsekaiWildlife.Species> Calls { get; }

            /// <summary>
            /// Số trụ phải đập vỡ khi pha này <b>dựng khiên</b>.
            /// </summary>
            public int Wards { get; private set; }
            /// <summary>
            /// Set together with Wards by Warded. It stays 0 for phases that never call Warded.
            /// </summary>
            public float WardRadius { get; private set; }

            /// <summary>
            /// Pha tách một phần <b>thân</b> boss ra; boss nhỏ lại theo <see cref="Size"/>.
            /// </summary>
            public bool SplitsOff { get; private set; }
            /// <summary>Tỷ lệ thân boss giữ lại sau khi tách.</summary>
            public float Size { get; private set; } = 1f;

            /// <summary>
            /// A negative pylon count becomes 0. It mutates and returns this for chaining. For
            /// example, the guardian's middle phase calls Warded(3, 9.0f).
            /// </summary>
            internal Phase Warded(int pylons, float radius)
            {
                Wards = System.Math.Max(0, pylons);
                WardRadius = radius;
                return this;
            }

            /// <summary>
            /// Sets SplitsOff and stores the size unclamped. The slime boss uses 0.82 and then 0.66
            /// for its two later phases.
            /// </summary>
            internal Phase Splitting(float size)
            {
                SplitsOff = true;
                Size = size;
                return this;
            }
        }

        /// <summary>
        /// Một boss.
        /// </summary>
        public sealed class Boss
        {
            /// <summary>
            /// The key is built by putting "isekai:boss/" in front of the given key and parsing the
            /// result. Phases and moves are wrapped with Array.AsReadOnly, which keeps a live view
            /// of the same arrays rather than a copy, and a null array throws. Phases must be
            /// listed with From descending and starting at 1.0 for PhaseAt to work. The index of
            /// each move is the slot Brain uses for its cooldown.
            /// </summary>
            public Boss(string key, string name, string title, IsekaiWildlife.Species species,
                float aggro, float leash, float arena, int shockwaveDamage, float shockwaveRange,
                Phase[] phases, Move[] moves)
            {
                Key = ContentKey.Parse("isekai:boss/" + key);
                Name = name;
                Title = title;
                Species = species;
                Aggro = aggro;
                Leash = leash;
                Arena = arena;
                ShockwaveDamage = shockwaveDamage;
                ShockwaveRange = shockwaveRange;
                Phases = Array.AsReadOnly(phases);
                Moves = Array.AsReadOnly(moves);
            }

            public ContentKey Key { get; }
            public string Name { get; }
            public string Title { get; }
            public IsekaiWildlife.Species Species { get; }
            public float Aggro { get; }
            public float Leash { get; }
            public float Arena { get; }
            public int ShockwaveDamage { get; }
            public float ShockwaveRange { get; }
            public IReadOnlyList<Phase> Phases { get; }
            public IReadOnlyList<Move> Moves { get; }
        }

        // ---------------- Bầu chọn đòn ----------------

        /// <summary>
        /// Bầu chọn gọn: lọc đòn trong tầm và đã hồi xong, rồi rút theo trọng số. Không nhớ gì về
        /// lượt trước ngoài hồi chiêu.
        /// </summary>
        public sealed class Brain
        {
            /// <summary>
            /// The boss whose Moves list is read on every Pick.
            /// </summary>
            private readonly Boss _boss;
            /// <summary>
            /// Seeded once, so the same seed and the same sequence of Pick calls give the same
            /// choices.
            /// </summary>
            private readonly System.Random _random;
            /// <summary>
            /// Parallel to _boss.Moves: slot i holds the time at which move i may be picked again.
            /// Every slot starts at 0f.
            /// </summary>
            private readonly float[] _readyAt;
            /// <summary>
            /// Reused on each Pick and cleared at its start, so no list is allocated per call.
            /// </summary>
            private readonly List<int> _candidates = new List<int>();

            /// <summary>
            /// A null boss throws here rather than on the first Pick. The cooldown array is sized
            /// from the move count at this moment.
            /// </summary>
            public Brain(Boss boss, int seed)
            {
                _boss = boss ?? throw new ArgumentNullException(nameof(boss));
                _random = new System.Random(seed);
                _readyAt = new float[boss.Moves.Count];
            }

            /// <summary>
            /// Chọn một đòn đã sẵn sàng, trong tầm và mở ở pha hiện tại; null nếu không có.
            /// </summary>
            public Move Pick(float now, float distance, int phase)
            {
                // Gathers candidate indices and the sum of their weights in one pass. It then
                // draws a number below that sum and walks the candidates, subtracting weights
                // until the draw drops below zero.
                _candidates.Clear();
                int total = 0;
                for (int i = 0; i < _boss.Moves.Count; i++)
                {
                    Move move = _boss.Moves[i];
                    // A move is skipped when its MinPhase is above the current phase, or while now
                    // is earlier than its ready time. Since ready times start at 0, every move is
                    // ready at any now >= 0 until Used is called.
                    if (move.MinPhase > phase || now < _readyAt[i])
                        continue;
                    // Both range ends are inclusive. A distance exactly equal to MaxRange still
                    // qualifies.
                    if (distance < move.MinRange || distance > move.MaxRange)
                        continue;
                    _candidates.Add(i);
                    total += move.Weight;
                }
                // Total is 0 only when no move qualified, because every weight is at least 1.
                if (total == 0)
                    return null;

                // Example with the goblin boss at phase 0, distance 2 and nothing on cooldown:
                // Sweep (5) and Slam (3) qualify, but Charge fails both MinPhase 1 and MinRange 6.
                // That gives total 8, so a roll of 0 to 4 picks Sweep and 5 to 7 picks Slam.
                int roll = _random.Next(total);
                foreach (int index in _candidates)
                {
                    roll -= _boss.Moves[index].Weight;
                    if (roll < 0)
                        return _boss.Moves[index];
                }
                // The weights of the candidates add up to total and the roll is below total, so
                // the loop always returns first. This line only gives the method a return on every
                // path.
                return _boss.Moves[_candidates[_candidates.Count - 1]];
            }

            /// <summary>
            /// Picking a move does not start its cooldown; this call does. If the caller skips it,
            /// the same move stays eligible. The move is found by reference, and a move that is not
            /// in this boss's list is ignored.
            /// </summary>
            public void Used(Move move, float now, int phase)
            {
                int index = IndexOf(move);
                if (index < 0)
                    return;
                // The cooldown is scaled by the current phase's CooldownScale, and a phase index
                // outside the list uses 1. Example: the goblin Charge has cooldown 8 and phase 2
                // has scale 0.65, so it becomes ready at now + 5.2.
                float scale = phase >= 0 && phase < _boss.Phases.Count ? _boss.Phases[phase].CooldownScale : 1f;
                _readyAt[index] = now + move.Cooldown * scale;
            }

            /// <summary>
            /// Puts every move back to ready, for any caller time of 0 or more.
            /// </summary>
            public void Reset()
            {
                for (int i = 0; i < _readyAt.Length; i++)
                    _readyAt[i] = 0f;
            }

            /// <summary>
            /// Returns 0 for a move that is not in this boss's list, the same value as a move that
            /// is ready from the start.
            /// </summary>
            public float ReadyAt(Move move)
            {
                int index = IndexOf(move);
                return index >= 0 ? _readyAt[index] : 0f;
            }

            /// <summary>
            /// A linear search by reference identity, not by equal values. If the same instance
            /// appears more than once, the first index is used.
            /// </summary>
            private int IndexOf(Move move)
            {
                for (int i = 0; i < _boss.Moves.Count; i++)
                    if (ReferenceEquals(_boss.Moves[i], move))
                        return i;
                return -1;
            }
        }

        /// <summary>Pha ứng với máu còn lại: pha sâu nhất mà máu đã lọt xuống tới.</summary>
        public static int PhaseAt(Boss boss, float share)
        {
            // Walks every phase and keeps the last index whose From is at or above the share,
            // which relies on From descending. Goblin example with thresholds 1.0, 0.6 and 0.3: a
            // share of 0.45 gives 1, a share of exactly 0.3 gives 2, and a share above 1.0 leaves
            // it at 0.
            int current = 0;
            for (int i = 0; i < boss.Phases.Count; i++)
                if (share <= boss.Phases[i].From)
                    current = i;
            return current;
        }

        /// <summary>
        /// Each one reads IsekaiWildlife.KingdomMonsters by fixed index on every access, including
        /// while the boss fields below initialize.
        /// </summary>
        private static IsekaiWildlife.Species Scout => IsekaiWildlife.KingdomMonsters[1];
        private static IsekaiWildlife.Species Shaman => IsekaiWildlife.KingdomMonsters[2];
        private static IsekaiWildlife.Species Slime => IsekaiWildlife.KingdomMonsters[0];

        /// <summary>
        /// Mẫu quái thường dùng thay cho boss, phóng to theo <c>Scale</c>; null nếu boss có mẫu riêng.
        /// </summary>
        public static (string Model, float Scale)? StandIn(Boss boss)
        {
            // Matches only these exact static instances by reference. The guardian, and any Boss
            // built elsewhere, gets null.
            if (ReferenceEquals(boss, SlimeKing))
                return ("MeadowSlime", 3.4f);
            if (ReferenceEquals(boss, GoblinWarlord))
                return ("GoblinScout", 2.0f);
            return null;
        }

        // ---------------- Hình học đòn ----------------

        /// <summary>
        /// Quét một nhát: trúng khi trong tầm và trong góc nón; đã áp sát thì trúng bất kể góc.
        /// </summary>
        public static bool SweepMeets(Move move, float facingX, float facingZ, float offsetX, float offsetZ)
        {
            // The offset is the target's position relative to the boss, in the same plane as the
            // facing vector. A target beyond Reach misses. One closer than 0.8 is hit whatever its
            // angle, which also avoids dividing by a zero distance below.
            double distance = Math.Sqrt((double)offsetX * offsetX + (double)offsetZ * offsetZ);
            if (distance > move.Reach)
                return false;
            if (distance < 0.8)
                return true;
            double facing = Math.Sqrt((double)facingX * facingX + (double)facingZ * facingZ);
            // A facing vector of near-zero length has no direction, so every target within reach
            // counts as hit.
            if (facing < 1e-4)
                return true;
            // Compares the cosine of the angle between facing and offset against the cosine of
            // half the cone angle. With Radius 150 the half angle is 75° and its cosine is about
            // 0.259. A target 90° to the side has cosine 0 and misses.
            double cos = (facingX * offsetX + facingZ * offsetZ) / (facing * distance);
            return cos >= Math.Cos(move.Radius * 0.5d * Math.PI / 180.0);
        }

        /// <summary>Điểm có nằm trong dải rộng <paramref name="halfWidth"/> quanh đoạn từ đầu tới cuối hay không.</summary>
        public static bool ChargeMeets(float halfWidth, float startX, float startZ, float endX, float endZ, float atX, float atZ)
        {
            // Projects the point onto the segment, clamps the projection fraction to [0,1], and
            // compares the squared distance to the nearest point against halfWidth squared. The
            // ends therefore act as round caps, and a segment shorter than about 0.001 acts as a
            // circle around its start. Example: from (0,0) to (10,0) with halfWidth 1.5, the point
            // (5,1) gives d² = 1 and hits, while (12,0) clamps to (10,0), gives d² = 4 and misses.
            double vx = endX - startX;
            double vz = endZ - startZ;
            double lengthSq = vx * vx + vz * vz;
            double along = lengthSq < 1e-6 ? 0.0 : ((atX - startX) * vx + (atZ - startZ) * vz) / lengthSq;
            along = Math.Max(0.0, Math.Min(1.0, along));
            double dx = startX + vx * along - atX;
            double dz = startZ + vz * along - atZ;
            return dx * dx + dz * dz <= (double)halfWidth * halfWidth;
        }

        /// <summary>Vòng sóng chỉ trúng kẻ đứng trên đất, gần vòng sóng; nhảy lên thì né được.</summary>
        public static bool ShockwaveMeets(float ring, float distance, bool grounded)
        {
            // The ring is 1.8 wide, 0.9 on each side. For a ring of 5, a grounded target at 5.8 is
            // hit and one at 6 is not. A target that is not grounded is never hit.
            const float band = 0.9f;
            return grounded && Math.Abs(distance - ring) <= band;
        }

        /// <summary>
        /// Hướng các <b>vạch</b> nứt, toả đều quanh hướng mặt, cách nhau <c>Spread</c> độ.
        /// </summary>
        public static (float X, float Z)[] FissureLines(Move move, float facingX, float facingZ)
        {
            // The facing is turned into an angle with Atan2. A near-zero facing falls back to
            // angle 0, which points along +X.
            double facing = Math.Sqrt((double)facingX * facingX + (double)facingZ * facingZ)
                < 1e-4 ? 0.0 : Math.Atan2(facingZ, facingX);
            int count = Math.Max(1, move.Lines);
            var lines = new (float X, float Z)[count];
            for (int i = 0; i < count; i++)
            {
                // The lines are centred on the facing with offsets of (i − (count−1)/2) × Spread
                // degrees. With 3 lines at 28 that gives −28, 0 and 28. With 6 lines at 60 it
                // gives ±30, ±90 and ±150, six directions spaced evenly around the full circle.
                double angle = facing + (i - (count - 1) * 0.5) * move.Spread * Math.PI / 180.0;
                lines[i] = ((float)Math.Cos(angle), (float)Math.Sin(angle));
            }
            return lines;
        }

        /// <summary>
        /// Each crack is tested as a ChargeMeets strip of half-width Radius, running from 0.8 to
        /// Reach along its direction and measured from the boss. The first line that contains the
        /// offset returns true. With Radius 0.9, the round cap at 0.8 also reaches over the boss's
        /// centre.
        /// </summary>
        public static bool FissureMeets(Move move, float facingX, float facingZ, float offsetX, float offsetZ)
        {
            foreach (var line in FissureLines(move, facingX, facingZ))
            {
                float fromX = line.X * 0.8f;
                float fromZ = line.Z * 0.8f;
                if (ChargeMeets(move.Radius, fromX, fromZ,
                    line.X * move.Reach, line.Z * move.Reach, offsetX, offsetZ))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Điểm đáp của cú nhảy: rút về tầm nhảy, rồi kéo vào trong dây buộc quanh hang.
        /// </summary>
        public static (float X, float Z) LeapLanding(Move move, float fromX, float fromZ,
            float targetX, float targetZ, float lairX, float lairZ, float leash)
        {
            // First the jump is shortened to Reach along the same direction; a near-zero distance
            // is left unscaled to avoid dividing by zero. Example: from (0,0) toward (20,0) with
            // Reach 13 it lands at (13,0).
            float dx = targetX - fromX;
            float dz = targetZ - fromZ;
            float distance = (float)Math.Sqrt((double)dx * dx + (double)dz * dz);
            if (distance > move.Reach && distance > 1e-4f)
            {
                dx *= move.Reach / distance;
                dz *= move.Reach / distance;
            }
            float x = fromX + dx;
            float z = fromZ + dz;

            float ox = x - lairX;
            float oz = z - lairZ;
            float offset = (float)Math.Sqrt((double)ox * ox + (double)oz * oz);
            // The landing must stay within leash minus 2 of the lair, and never within less than
            // 1. With the lair at (0,0) and leash 32 the limit is 30, so (13,0) stands. With leash
            // 10 the limit is 8 and the landing is pulled in to (8,0).
            float limit = Math.Max(1f, leash - 2f);
            if (offset > limit)
            {
                x = lairX + ox * limit / offset;
                z = lairZ + oz * limit / offset;
            }
            return (x, z);
        }

        /// <summary>Đường cong về <b>đúng 0</b> ở hai đầu của cú nhảy.</summary>
        public static float LeapHeight(float share, float peak)
        {
            // A parabola equal to 0 at both ends and to peak at share 0.5. At share 0.25 it gives
            // 0.75 × peak. Shares outside (0,1) return 0 rather than a negative height.
            if (share <= 0f || share >= 1f)
                return 0f;
            return 4f * peak * share * (1f - share);
        }

        /// <summary>
        /// Điểm đặt trụ: đều quanh ngai, lệch theo hạt.
        /// </summary>
        public static (float X, float Z)[] PylonSpots(int count, float radius, int seed)
        {
            // A negative count gives an empty array. The spots sit on a circle around the origin,
            // so the caller must add the throne's position. A seeded random rotation sets the
            // first angle and the rest are 2π/count apart, e.g. 120° apart for 3. The same seed
            // always gives the same layout.
            count = Math.Max(0, count);
            var spots = new (float X, float Z)[count];
            double offset = new System.Random(seed).NextDouble() * Math.PI * 2.0;
            for (int i = 0; i < count; i++)
            {
                double angle = offset + i * Math.PI * 2.0 / Math.Max(1, count);
                spots[i] = ((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
            return spots;
        }

        // ---------------- Thoại ----------------

        private static WorldDialogueLine Throne(string text)
            => new WorldDialogueLine(IsekaiDemonRoute.ThroneSpeaker, text);
        /// <summary>
        /// Builds a new sequence on each call. It reads GuardianWakeDialogue, declared further
        /// down, which has been initialized by the time any method runs.
        /// </summary>
        public static WorldDialogueSequence CreateGuardianWake()
            => new WorldDialogueSequence(GuardianWakeDialogue, new[]
            {
                Throne("...Ma tố của ngươi đã đủ đặc. Nhưng ta không nhận kẻ chỉ biết hút đá."),
                Throne("Kẻ giữ ta đã canh ngai này từ khi Ma Vương trước ngã xuống. Hãy khiến nó quỳ."),
                Self("Cái khối đá đen kia... đang đứng dậy?"),
            });
        public const string GuardianGuidance = "Hộ vệ Ngai Thống Khổ chặn đường tới ngai. Hạ nó (đập vỡ trụ Vực tinh khi nó dựng khiên):";
        public const string GuardianBarsThrone = "Ngai chưa nhận bạn: Hộ vệ Ngai Thống Khổ vẫn còn đứng.";

        /// <summary>
        /// Each call returns a new sequence under the guardian's slain-dialogue key.
        /// </summary>
        public static WorldDialogueSequence CreateGuardianSlain()
            => new WorldDialogueSequence(GuardianSlainDialogue, new[]
            {
                Throne("Hộ vệ đã quỳ. Đã rất lâu rồi không ai làm được điều đó."),
                Throne("Giờ thì ngồi lên đi. Ta đang đợi."),
            });

        // ---------------- Quest Vua Slime ----------------

        public const string SlimeQuestId = "isekai.boss.slime_king";
        public const string SlimeQuestName = "Vua Slime đồng cỏ";
        public const string SlimeQuestChapter = "Truyền thuyết đồng cỏ";
        public const string SlimeQuestSummary = "Dân đồng cỏ đồn có một con slime to bằng cả ngôi nhà, đội vương miện chìm trong thân. Nó nhảy đè lên người, và bị chém thì tách ra thành bầy slime con.";
        /// <summary>
        /// The reward labels are shown as plain strings.
        /// </summary>
        public static readonly string[] SlimeQuestRewards = { "Thảo linh", "Tiền đồng", "Đá linh" };

        /// <summary>
        /// Both keys are parsed once, when the type initializes.
        /// </summary>
        public static readonly ContentKey SlimeRumorDialogue =
            ContentKey.Parse("isekai:dialogue/boss_slime_king_rumor");
        public static readonly ContentKey SlimeSlainDialogue =
            ContentKey.Parse("isekai:dialogue/boss_slime_king_slain");

        /// <summary>
        /// Each call builds a new sequence under the rumor key. The lines are spoken by the
        /// princess and the player.
        /// </summary>
        public static WorldDialogueSequence CreateSlimeRumor()
            => new WorldDialogueSequence(SlimeRumorDialogue, new[]
            {
                Princess("À, còn chuyện này nữa! Người chăn cừu ngoài đồng cỏ kể có một con slime khổng lồ, đầu đội vương miện."),
                Princess("Họ gọi nó là Vua Slime. Khi nó nhảy lên, bóng nó phủ kín cả mặt đất: thấy bóng là phải chạy ra ngay."),
                Self("Slime... đội vương miện. Thế giới này đúng là không thiếu thứ gì."),
            });

        public static WorldDialogueSequence CreateSlimeSlain()
            => new WorldDialogueSequence(SlimeSlainDialogue, new[]
            {
                Self("Vỡ tung rồi... Người dính đầy nhớt. Cái vương miện kia chắc chỉ là đồ trang trí thôi."),
            });

        /// <summary>
        /// Returns a new array on every call. Both steps turn complete together once the step
        /// reaches Slain: Hunt gives two false, while Slain or Done gives two true.
        /// </summary>
        public static IReadOnlyList<(string Label, bool Complete)> SlimeQuestSteps(HuntStep step)
            => new[]
            {
                ("Tìm Vua Slime ngoài đồng cỏ", step >= HuntStep.Slain),
                ("Hạ Vua Slime (tránh bóng khi nó nhảy)", step >= HuntStep.Slain),
            };

        /// <summary>Chỉ dẫn cho chip góc.</summary>
        public static string SlimeGuidance(HuntStep step)
            => step == HuntStep.Hunt ? "Đồng cỏ của Vua Slime:" : null;

        /// <summary>
        /// These helpers pair a line of text with a speaker id taken from IsekaiSummoningContent.
        /// </summary>
        private static WorldDialogueLine King(string text)
            => new WorldDialogueLine(IsekaiSummoningContent.KingSpeaker, text);
        private static WorldDialogueLine Princess(string text)
            => new WorldDialogueLine(IsekaiSummoningContent.PrincessSpeaker, text);
        private static WorldDialogueLine Self(string text)
            => new WorldDialogueLine(IsekaiSummoningContent.SelfSpeaker, text);

        // ---------------- Quest Goblin Warlord ----------------

        public const string WarlordQuestId = "isekai.boss.goblin_warlord";
        public const string WarlordQuestName = "Trại goblin đồi Thanh Vân";
        public const string WarlordQuestChapter = "Tuyến Anh hùng";
        public const string WarlordQuestSummary = "Một bầy goblin dựng trại trong đồi ngoài trấn Thanh Vân. Kẻ cầm đầu, Răng Gãy, phải bị hạ trước khi trấn bị cướp lần nữa.";
        /// <summary>
        /// Shown in order as the reward list for the goblin quest.
        /// </summary>
        public static readonly string[] WarlordQuestRewards = { "Chùy gai", "Tiền đồng", "Đá linh", "Danh tiếng với nhà vua" };

        /// <summary>
        /// The quest, slain and report keys are parsed once when the type initializes. Each Create
        /// method below uses one of them.
        /// </summary>
        public static readonly ContentKey WarlordQuestDialogue =
            ContentKey.Parse("isekai:dialogue/boss_goblin_warlord_quest");
        public static readonly ContentKey WarlordSlainDialogue =
            ContentKey.Parse("isekai:dialogue/boss_goblin_warlord_slain");
        public static readonly ContentKey WarlordReportDialogue =
            ContentKey.Parse("isekai:dialogue/boss_goblin_warlord_report");

        /// <summary>
        /// Each call returns a new sequence that mixes lines from the king, the princess and the
        /// player.
        /// </summary>
        public static WorldDialogueSequence CreateWarlordQuest()
            => new WorldDialogueSequence(WarlordQuestDialogue, new[]
            {
                King("Anh hùng, khoan đã. Có tin dữ từ trấn Thanh Vân."),
                King("Một bầy goblin đã dựng trại trong đồi ngoài trấn. Ba đoàn buôn đã bị cướp trong một tuần trăng."),
                King("Kẻ cầm đầu chúng tên là Răng Gãy: một tên goblin cao gấp đôi người thường, vác cả một gốc cây làm chùy."),
                Princess("Lính gác nói khi hắn giơ chùy lên, mặt đất dưới chân sẽ đỏ lên. Hãy tránh khỏi chỗ đó."),
                Princess("Và khi hắn gầm, đồng bọn sẽ kéo tới. Hạ bọn nhỏ trước, hoặc đừng để chúng vây."),
                King("Hạ Răng Gãy, rồi về Điện báo cho ta. Đó là việc đầu tiên của một Anh hùng."),
                Self("...Được rồi. Mình sẽ đi."),
            });

        /// <summary>
        /// Only the player speaks here. These lines come after the boss falls and before the report
        /// to the king.
        /// </summary>
        public static WorldDialogueSequence CreateWarlordSlain()
            => new WorldDialogueSequence(WarlordSlainDialogue, new[]
            {
                Self("Hộc... hộc... Ngã rồi. Cái chùy đó mà trúng thêm lần nữa là mình xong."),
                Self("Phải về Điện báo cho nhà vua."),
            });

        /// <summary>
        /// This is the report scene, which matches the third quest step completing at Done.
        /// </summary>
        public static WorldDialogueSequence CreateWarlordReport()
            => new WorldDialogueSequence(WarlordReportDialogue, new[]
            {
                King("Răng Gãy đã gục? Tốt. Đêm nay cả Thanh Vân sẽ ngủ yên."),
                Princess("Ta đã bảo mà! Người mà vòng triệu hồi chọn không thể là người thường."),
                King("Từ hôm nay, ngươi không chỉ là một cái tên trên bảng trạng thái. Dân của ta đã thấy Anh hùng tận mắt."),
                King("Những gì hắn để lại là của ngươi. Hãy dùng nó cho tốt."),
            });

        /// <summary>
        /// The first two steps complete at Slain or later and the report step only at Done. At
        /// Slain the list reads true, true, false.
        /// </summary>
        public static IReadOnlyList<(string Label, bool Complete)> WarlordQuestSteps(HuntStep step)
            => new[]
            {
                ("Tìm trại goblin trong đồi ngoài trấn Thanh Vân", step >= HuntStep.Slain),
                ("Hạ thủ lĩnh Răng Gãy", step >= HuntStep.Slain),
                ("Về Điện báo cho nhà vua", step >= HuntStep.Done),
            };

        /// <summary>
        /// Only Hunt and Slain produce text. Unasked and Done, with all their aliases, return null.
        /// </summary>
        public static string WarlordGuidance(HuntStep step)
            => step switch
            {
                HuntStep.Hunt => "Trại goblin của Răng Gãy, đồi ngoài trấn Thanh Vân:",
                HuntStep.Slain => "Răng Gãy đã gục. Về Điện báo cho nhà vua:",
                _ => null,
            };

        // ---------------- Loài thực thể ----------------

        /// <summary>
        /// Loài thực thể của Răng Gãy, rơi bảng đồ riêng của nó.
        /// </summary>
        public static readonly IsekaiWildlife.Species GoblinWarlordSpecies = new IsekaiWildlife.Species("monster/goblin_warlord",
            "Răng Gãy", "GoblinWarlord", IsekaiWildlife.Body.Brute, 1.0f, 70, 4.2f, false,
            Array.Empty<string>(), 0, Array.Empty<IsekaiWildlife.Drop>()).DropsOwnTable().Menacing(10, 22f, 2.2f, 3.4f);

        /// <summary>
        /// The numbers in order are aggro 18, leash 42, arena 13, shockwave damage 8 and shockwave
        /// range 9. The phases start below 60% and 30% health, and both later phases call up extra
        /// monsters. Charge unlocks at phase 1 and needs a distance of 6 to 18, while Sweep uses a
        /// 150° cone. GoblinWarlordSpecies must stay declared above this field, because static
        /// fields initialize in text order.
        /// </summary>
        public static readonly Boss GoblinWarlord = new Boss("goblin_warlord", "Răng Gãy", "Thủ lĩnh Goblin · Trại đồi Thanh Vân",
            GoblinWarlordSpecies, 18f, 42f, 13f, 8, 9f,
            new[]
            {
                new Phase(1.0f, "", 1f, 1f, false, false),
                new Phase(0.60f, "Răng Gãy gầm lên gọi đồng bọn! Cú đập đất giờ tỏa sóng chấn động: nhảy qua sóng.",
                    1.1f, 0.9f, shockwave: true, enraged: false, calls: new[] { Scout, Scout, Shaman }),
                new Phase(0.30f, "Răng Gãy nổi điên! Hắn nhanh hơn và lao húc liên tục.",
                    1.3f, 0.65f, shockwave: true, enraged: true, calls: new[] { Scout, Scout }),
            },
            new[]
            {
                new Move(MoveKind.Sweep, "Răng Gãy quét chùy", "eat", windup: 0.6f, recover: 0.5f, damage: 10,
                    reach: 3.8f, radius: 150f, cooldown: 2.2f, minRange: 0, maxRange: 3.6f, minPhase: 0, weight: 5,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Bleeding, 0.25f, 8f)),
                new Move(MoveKind.Slam, "Răng Gãy đập chùy xuống đất", "slam", windup: 1.0f, recover: 1.1f, damage: 16,
                    reach: 2.6f, radius: 2.8f, cooldown: 6.5f, minRange: 0, maxRange: 5.5f, minPhase: 0, weight: 3,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Stun, 0.5f, 1.2f)),
                new Move(MoveKind.Charge, "Răng Gãy lao húc", "charge", windup: 0.9f, recover: 1.2f, damage: 14,
                    reach: 15f, radius: 1.5f, cooldown: 8f, minRange: 6f, maxRange: 18f, minPhase: 1, weight: 4,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Stun, 0.35f, 1f)),
            });

        // ---------------- Hộ vệ Ngai Thống Khổ (Ngai Vua) ----------------

        public static readonly ContentKey GuardianWakeDialogue =
            ContentKey.Parse("isekai:dialogue/boss_abyss_guardian_wake");
        /// <summary>
        /// This slain key, like the wake key above it, is parsed once and used by the guardian's
        /// dialogue methods.
        /// </summary>
        public static readonly ContentKey GuardianSlainDialogue =
            ContentKey.Parse("isekai:dialogue/boss_abyss_guardian_slain");

        /// <summary>
        /// Has to stay declared above AbyssGuardian so it is already set when the boss is built.
        /// </summary>
        public static readonly IsekaiWildlife.Species AbyssGuardianSpecies = new IsekaiWildlife.Species("monster/abyss_guardian",
            "Hộ vệ Ngai", "AbyssGuardian", IsekaiWildlife.Body.Brute, 1.0f, 90, 3.4f, false,
            Array.Empty<string>(), 0, Array.Empty<IsekaiWildlife.Drop>()).DropsOwnTable().Menacing(12, 20f, 2.6f, 3.6f);

        /// <summary>
        /// The middle phase starts at 55% health and raises wards with 3 pylons on a radius of 9,
        /// and the last phase starts at 25%. There are two fissure moves: a 3-line fan 28° apart
        /// from phase 0 at range 3 to 15, and a 6-line ring 60° apart from phase 2 at range 0 to
        /// 15. Example at phase 2, distance 10, nothing on cooldown: the two fissures (4 each) and
        /// Charge (3) give a total of 11.
        /// </summary>
        public static readonly Boss AbyssGuardian = new Boss("abyss_guardian", "Hộ vệ Ngai Thống Khổ", "Kẻ thử thách của Ngai · Vực Ma",
            AbyssGuardianSpecies, 16f, 36f, 12f, 10, 10f,
            new[]
            {
                new Phase(1.0f, "", 1f, 1f, false, false),
                new Phase(0.55f, "Hộ vệ dựng khiên pha lê! Nó không thể bị thương khi còn trụ: đập vỡ 3 trụ Vực tinh quanh ngai.",
                    1.0f, 0.85f, shockwave: true, enraged: false).Warded(3, 9.0f),
                new Phase(0.25f, "Hộ vệ bốc lửa! Các vết nứt dung nham dày hơn.",
                    1.25f, 0.7f, shockwave: true, enraged: true),
            },
            new[]
            {
                new Move(MoveKind.Sweep, "Hộ vệ vung tay đá", "eat", windup: 0.7f, recover: 0.6f, damage: 12,
                    reach: 3.8f, radius: 140f, cooldown: 2.4f, minRange: 0, maxRange: 3.6f, minPhase: 0, weight: 5),
                new Move(MoveKind.Slam, "Hộ vệ nện nắm đấm xuống đất", "slam", windup: 1.1f, recover: 1.2f, damage: 18,
                    reach: 2.8f, radius: 3.0f, cooldown: 5.5f, minRange: 0, maxRange: 5.5f, minPhase: 0, weight: 3,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Stun, 0.5f, 1.2f)),
                new Move(MoveKind.Fissure, "Dung nham phun lên từ vết nứt", "slam", windup: 1.3f, recover: 1.0f, damage: 14,
                    reach: 13f, radius: 0.9f, cooldown: 7f, minRange: 3f, maxRange: 15f, minPhase: 0, weight: 4)
                    .Fanned(3, 28f),
                new Move(MoveKind.Fissure, "Lưới nứt dung nham", "slam", windup: 1.4f, recover: 1.2f, damage: 16,
                    reach: 14f, radius: 0.9f, cooldown: 9f, minRange: 0f, maxRange: 15f, minPhase: 2, weight: 4)
                    .Fanned(6, 60f),
                new Move(MoveKind.Charge, "Hộ vệ lao tới", "charge", windup: 1.0f, recover: 1.4f, damage: 16,
                    reach: 14f, radius: 1.6f, cooldown: 9f, minRange: 7f, maxRange: 16f, minPhase: 1, weight: 3,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Stun, 0.4f, 1f)),
            });

        // ---------------- Vua Slime ----------------

        public static readonly IsekaiWildlife.Species SlimeKingSpecies = new IsekaiWildlife.Species("monster/slime_king",
            "Vua Slime", "SlimeKing", IsekaiWildlife.Body.Slime, 1.0f, 45, 3.2f, false,
            System.Array.Empty<string>(), 0, System.Array.Empty<IsekaiWildlife.Drop>()).DropsOwnTable()
            .Menacing(8, 16f, 2f, 2.6f);

        /// <summary>
        /// Both later phases, at 67% and 34%, split the body down to 0.82 and then 0.66 and call up
        /// three and then four monsters from the Slime slot. At a distance of 3 to 3.2, both the
        /// Slam and the Leap can be picked. The Leap's Reach of 13 is also the cap LeapLanding
        /// uses.
        /// </summary>
        public static readonly Boss SlimeKing = new Boss("slime_king", "Vua Slime", "Chúa tể đồng cỏ",
            SlimeKingSpecies, 14f, 32f, 11f, 6, 8f,
            new[]
            {
                new Phase(1.0f, "", 1f, 1f, false, false),
                new Phase(0.67f, "Vua Slime tách ra! Lũ slime con bắn ra từ thân nó.",
                    1.1f, 0.9f, shockwave: true, enraged: false, calls: new[] { Slime, Slime, Slime }).Splitting(0.82f),
                new Phase(0.34f, "Vua Slime tách lần nữa, nhỏ lại nhưng nhảy nhanh hơn!",
                    1.35f, 0.65f, shockwave: true, enraged: true, calls: new[] { Slime, Slime, Slime, Slime }).Splitting(0.66f),
            },
            new[]
            {
                new Move(MoveKind.Slam, "Vua Slime đè xuống", "eat", windup: 0.7f, recover: 0.7f, damage: 9,
                    reach: 0.6f, radius: 2.6f, cooldown: 2.6f, minRange: 0, maxRange: 3.2f, minPhase: 0, weight: 4,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Poison, 0.35f, 8f)),
                new Move(MoveKind.Leap, "Vua Slime nhảy đè", "slam", windup: 1.25f, recover: 1.0f, damage: 13,
                    reach: 13f, radius: 3.2f, cooldown: 4.5f, minRange: 3f, maxRange: 14f, minPhase: 0, weight: 5,
                    new IsekaiAfflictions.Cause(IsekaiAfflictions.Poison, 0.5f, 10f)),
            });

        /// <summary>
        /// Listed in a fixed order. It must stay below the three boss fields so none of them is
        /// still null when this list is built.
        /// </summary>
        public static IReadOnlyList<Boss> All { get; } = Array.AsReadOnly(new[] { GoblinWarlord, AbyssGuardian, SlimeKing });

        /// <summary>
        /// Same order as All. Each name equals the third argument given to that boss's species.
        /// </summary>
        public static IReadOnlyList<string> Models { get; } = Array.AsReadOnly(new[] { "GoblinWarlord", "AbyssGuardian", "SlimeKing" });
    }
}
