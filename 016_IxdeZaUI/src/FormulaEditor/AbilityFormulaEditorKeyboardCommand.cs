namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>A keyboard command of the formula editor grid.</summary>
    public enum AbilityFormulaEditorKeyboardCommand
    {
        Left,
        Right,
        Up,
        Down,
        Enter,
        Rotate,
        Delete,
        Undo,
        Redo
    }
}
