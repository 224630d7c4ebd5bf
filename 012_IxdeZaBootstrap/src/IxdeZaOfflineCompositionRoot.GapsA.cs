using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;
using IxdeZa.Packs.BuiltIn;
using IxdeZa.Packs.Isekai.Runtime;
using IxdeZa.UI;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaOfflineCompositionRoot
    {
        #region System notices
        /// <summary>A plain (not urgent) system line.</summary>
        private void AnnounceSystem(string line) => AnnounceSystem(line, false);
        #endregion

        #region Status window title
        /// <summary>
        /// Puts the title the player has earned on the status window: the judged hero's title
        /// first, then the demon route's heir once the steward has met the player, then the seal of
        /// the kept arrival outfit. With none of them the window shows its default title.
        /// </summary>
        private void RefreshStatusTitle()
        {
            if (_playerUi == null) return;
            string title = null;
            if (IsJudgedHero)
                title = IsekaiHeroTrialContent.JudgedHeroTitle;
            else if (HasDemonRouteRecord && DemonRouteStep >= IsekaiDemonRoute.Step.MetSteward)
                title = "Danh hiệu: Ma vương kế vị (chưa thức tỉnh)";
            else
            {
                string seal = ReceivedSeal;
                if (seal != null) title = "Danh hiệu: " + seal;
            }
            _playerUi.StatusTitle = title;
        }
        #endregion

        #region Template source thread
        /// <summary>Template source work belongs to the thread that ran Awake.</summary>
        private void RequireTemplateSourceThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _templateSourceThread)
                throw new InvalidOperationException("Template source work belongs to the root's authority thread.");
        }

        private sealed partial class TemplateSourceCaptureRequest
        {
            /// <summary>True once the caller's cancellation token is cancelled.</summary>
            internal bool IsCancellationRequested => _cancellation.IsCancellationRequested;
        }
        #endregion

        #region Summoning overlays
        /// <summary>Adds a centred caption of the given size, colour and row height to a laid-out
        /// summoning or review panel.</summary>
        private static Text AddSummoningLabel(Transform parent, string name, string text, int fontSize, Color color, float height)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            Text label = go.GetComponent<Text>();
            label.font = IxdeZaUiTheme.LoadBodyFont();
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            LayoutElement row = go.GetComponent<LayoutElement>();
            row.minHeight = height;
            row.preferredHeight = height;
            return label;
        }
        #endregion

        #region Structure profiling
        /// <summary>The job's build profile, made on first use.</summary>
        private static StructureBuildProfile StructureProfile(StructurePlacementJob job)
        {
            return job.Profile ??= new StructureBuildProfile();
        }
        #endregion
        #region Stone ring
        /// <summary>
        /// Raises or crumbles one layer of the stone ring, one commit per chunk. A raise fills each
        /// planned cell of the layer that still reads empty and keeps it as standing; a crumble
        /// empties each standing cell of the layer that still holds its stone (a stone the player
        /// took is left alone).
        /// </summary>
        private void WriteStoneLayer(int layer, bool raise)
        {
            List<RaisedStoneCell> source = raise ? _stoneRingPlanned : _stoneRingStanding;
            var byChunk = new Dictionary<ChunkCoord, List<RaisedStoneCell>>();
            foreach (RaisedStoneCell cell in source)
            {
                if (cell.Layer != layer || !VoxelCallers.TryRead(cell.Address, out VoxelValue existing)) continue;
                if (raise ? !existing.IsEmpty : existing != cell.Value) continue;
                if (!byChunk.TryGetValue(cell.Address.Chunk, out List<RaisedStoneCell> cells))
                    byChunk.Add(cell.Address.Chunk, cells = new List<RaisedStoneCell>());
                cells.Add(cell);
            }
            foreach (KeyValuePair<ChunkCoord, List<RaisedStoneCell>> chunk in byChunk)
            {
                _stoneRingWrites.Clear();
                foreach (RaisedStoneCell cell in chunk.Value)
                    _stoneRingWrites.Add(new VoxelWrite(cell.Address, raise ? cell.Value : VoxelValue.Empty));
                // A refused chunk (a ward, a fenced store) only forgoes its own cells.
                if (!VoxelCallers.Commit(chunk.Key, _stoneRingWrites).IsSuccess) continue;
                _chunkRevisions.CommitAccepted(chunk.Key);
                foreach (RaisedStoneCell cell in chunk.Value)
                {
                    if (raise) _stoneRingStanding.Add(cell);
                    else _stoneRingStanding.RemoveAll(standing => standing.Address == cell.Address);
                }
            }
            _stoneRingWrites.Clear();
        }

        /// <summary>
        /// Ends the ring: stones still standing crumble top-down while the ring's dimension is the
        /// live one (another dimension's cells are not written), the lights go dark and the plan is
        /// forgotten, so a new ring can be raised.
        /// </summary>
        private void EndStoneRing()
        {
            if (IsReady && ActiveDimension == _stoneRingDimension)
            {
                for (int layer = _stoneRingTopLayer; layer >= 0 && _stoneRingStanding.Count > 0; layer--)
                    WriteStoneLayer(layer, false);
            }
            _stoneRingStanding.Clear();
            _stoneRingPlanned.Clear();
            _stoneRingTops.Clear();
            _stoneRingStartedAt = -1f;
            _stoneRingLayersRaised = 0;
            _stoneRingLastCrumbled = -1;
            if (_stoneRingGlow != null) _stoneRingGlow.enabled = false;
            for (int i = 0; i < _stoneRuneLights.Length; i++)
                if (_stoneRuneLights[i] != null) _stoneRuneLights[i].enabled = false;
        }
        #endregion
    }
}
