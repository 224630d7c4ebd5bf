namespace IxdeZa.UI.FormulaEditor
{
    /// <summary>What a formula editor command asks the authority to do with a draft.</summary>
    public enum AbilityFormulaEditorCommandKind
    {
        CreateDraft,
        UpdateDraft,
        DeleteDraft,
        CompileAndEquip,
        CopyTemplate = CreateDraft,
        Commit = UpdateDraft,
        Delete = DeleteDraft,
        Equip = CompileAndEquip,
        LearnFormula = CompileAndEquip
    }
}
