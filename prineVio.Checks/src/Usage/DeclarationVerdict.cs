namespace prineVio.Checks.Usage
{
    /// <summary>
    /// How a type's code usage and its declaration agree.
    /// </summary>
    public enum DeclarationVerdict
    {
        /// <summary>
        /// NotReferenced is value 0, so a verdict left unassigned reads as NotReferenced.
        /// </summary>
        NotReferenced,
        Agrees,
        ReadButNotDeclared,
        DeclaredButNotRead,
        DeclaredInBothLists,
        AdvancedDeclaredOnly,
        NotApplicable
    }
}
