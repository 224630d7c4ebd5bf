/*
 * Runs a row of tab buttons as a single-choice group, tracking a selected index and a separate
 * focused index for step-by-step navigation. Each tab's click callback is replaced so that
 * clicking calls Select. Select records the index, refreshes every tab's visual state and reports
 * the choice through the selection callback. Per-tab base states store only Normal, Disabled or
 * Pending, and Selected and Focused are derived from the two indices in RefreshStates. The bar
 * owns its tab handles and disposes them along with itself.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IxdeZa.UI
{
    public sealed class IxdeZaUiTabBar : IDisposable
    {
        private readonly IxdeZaUiButtonHandle[] _tabs;
        /// <summary>
        /// Holds only Normal, Disabled or Pending. SetTabState converts Selected and Focused into
        /// index changes instead.
        /// </summary>
        private readonly IxdeZaUiVisualState[] _baseStates;
        /// <summary>
        /// Indexed by tab index, so RefreshStates expects at least as many indicators as there are
        /// tabs.
        /// </summary>
        private readonly Image[] _indicators;
        private Action<int> _onSelected;
        private bool _disposed;

        internal IxdeZaUiTabBar(RectTransform root, IxdeZaUiButtonHandle[] tabs, Image[] indicators, Action<int> onSelected)
        {
            Root = root;
            _indicators = indicators;
            _tabs = tabs ?? Array.Empty<IxdeZaUiButtonHandle>();
            _baseStates = new IxdeZaUiVisualState[_tabs.Length];
            _onSelected = onSelected;

            SelectedIndex = -1;
            FocusedIndex = -1;

            for (int i = 0; i < _tabs.Length; i++)
            {
                // A per-iteration copy, so each lambda selects its own tab rather than the loop's
                // final value.
                int captured = i;
                _baseStates[i] = IxdeZaUiVisualState.Normal;
                _tabs[i].SetOnClick(() => Select(captured));
                // The first tab becomes selected and focused without firing the callback. With no
                // tabs, both indices stay at -1.
                if (SelectedIndex < 0)
                {
                    SelectedIndex = i;
                    FocusedIndex = i;
                }
            }

            RefreshStates();
        }

        public RectTransform Root { get; }
        public int SelectedIndex { get; private set; }
        public int FocusedIndex { get; private set; }
        public int TabCount => _tabs.Length;

        public IxdeZaUiButtonHandle GetTab(int index)
        {
            if (index < 0 || index >= _tabs.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return _tabs[index];
        }

        public bool Select(int index)
        {
            if (_disposed || index < 0 || index >= _tabs.Length) return false;
            // Disabled and Pending tabs cannot be selected. The call returns false and the
            // callback does not fire.
            if (_baseStates[index] == IxdeZaUiVisualState.Disabled || _baseStates[index] == IxdeZaUiVisualState.Pending) return false;

            SelectedIndex = index;
            FocusedIndex = index;
            RefreshStates();
            _onSelected?.Invoke(index);
            return true;
        }

        public int MoveFocus(int delta)
        {
            if (_disposed || _tabs.Length == 0) return -1;

            bool anyInteractive = false;
            for (int i = 0; i < _tabs.Length; i++)
            {
                if (_baseStates[i] != IxdeZaUiVisualState.Disabled) { anyInteractive = true; break; }
            }
            // When every tab is disabled, focus is left unchanged.
            if (!anyInteractive) return FocusedIndex;

            if (delta == 0)
            {
                // A delta of 0 keeps focus where it is, unless the focus is out of range or on a
                // disabled tab. In that case it moves to the first tab that is not disabled.
                if (FocusedIndex < 0 || FocusedIndex >= _tabs.Length || _baseStates[FocusedIndex] == IxdeZaUiVisualState.Disabled)
                {
                    for (int i = 0; i < _tabs.Length; i++)
                    {
                        if (_baseStates[i] != IxdeZaUiVisualState.Disabled) { FocusedIndex = i; break; }
                    }
                    RefreshStates();
                }
                return FocusedIndex;
            }

            int step = delta > 0 ? 1 : -1;
            int remaining = Math.Abs(delta);
            // Stepping starts from the focused tab, then from the selected tab, and otherwise from
            // tab 0.
            int current = FocusedIndex >= 0 && FocusedIndex < _tabs.Length ? FocusedIndex
                : (SelectedIndex >= 0 && SelectedIndex < _tabs.Length ? SelectedIndex : 0);

            for (int step_i = 0; step_i < remaining; step_i++)
            {
                for (int i = 0; i < _tabs.Length; i++)
                {
                    // Each unit of delta moves at least one tab, skips disabled tabs and wraps at
                    // both ends. The double modulo keeps negative values in range: with 4 tabs,
                    // stepping back from 0 gives 3. Pending tabs are not skipped, so they can take
                    // focus, but ActivateFocused then fails on them. Example: with 4 tabs, focus
                    // on 3, tab 0 disabled and delta +1, focus ends on 1.
                    current = ((current + step) % _tabs.Length + _tabs.Length) % _tabs.Length;
                    if (_baseStates[current] != IxdeZaUiVisualState.Disabled) break;
                }
            }

            FocusedIndex = current;
            RefreshStates();
            return FocusedIndex;
        }

        public bool ActivateFocused()
        {
            if (_disposed || FocusedIndex < 0 || FocusedIndex >= _tabs.Length) return false;
            return Select(FocusedIndex);
        }

        public void SetTabState(int index, IxdeZaUiVisualState state)
        {
            if (index < 0 || index >= _tabs.Length) throw new ArgumentOutOfRangeException(nameof(index));

            switch (state)
            {
                case IxdeZaUiVisualState.Disabled:
                case IxdeZaUiVisualState.Pending:
                    _baseStates[index] = state;
                    if (SelectedIndex == index) SelectedIndex = -1;
                    break;
                case IxdeZaUiVisualState.Selected:
                    _baseStates[index] = IxdeZaUiVisualState.Normal;
                    // Select refreshes the tabs and fires the callback itself, so the return skips
                    // a second refresh.
                    Select(index);
                    return;
                case IxdeZaUiVisualState.Focused:
                    _baseStates[index] = IxdeZaUiVisualState.Normal;
                    // Focused only moves the focus and fires no callback.
                    FocusedIndex = index;
                    break;
                default:
                    _baseStates[index] = IxdeZaUiVisualState.Normal;
                    // Setting a selected tab back to Normal clears the selection, which leaves no
                    // tab selected.
                    if (SelectedIndex == index) SelectedIndex = -1;
                    break;
            }
            RefreshStates();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The tab handles are disposed too, which removes their Unity click listeners.
            for (int i = 0; i < _tabs.Length; i++) _tabs[i]?.Dispose();
            _onSelected = null;
        }

        private void RefreshStates()
        {
            for (int i = 0; i < _tabs.Length; i++)
            {
                var baseState = _baseStates[i];
                // Precedence runs as follows: a Disabled or Pending base state first, then Focused
                // when focus differs from the selection, then Selected, otherwise Normal. A tab
                // that is both selected and focused shows as Selected.
                if (baseState == IxdeZaUiVisualState.Disabled || baseState == IxdeZaUiVisualState.Pending)
                {
                    _tabs[i].SetState(baseState);
                }
                else if (i == FocusedIndex && FocusedIndex != SelectedIndex)
                {
                    _tabs[i].SetState(IxdeZaUiVisualState.Focused);
                }
                else if (i == SelectedIndex)
                {
                    _tabs[i].SetState(IxdeZaUiVisualState.Selected);
                }
                else
                {
                    _tabs[i].SetState(IxdeZaUiVisualState.Normal);
                }

                // The indicator follows only the selection, never the focus.
                _indicators[i].enabled = i == SelectedIndex;
            }
        }
    }
}
