namespace Evdanex.AppStudio.Client.Resources
{
    /// <summary>
    /// Names of the style classes the section views put on their parts (<c>StyleClass</c>); the
    /// application resources may hold a style of each name.
    /// </summary>
    public abstract class Style
    {
        public const string EditSectionButton = nameof(EditSectionButton);
        public const string GridContent = nameof(GridContent);
        public const string SectionAction = nameof(SectionAction);
        public const string SectionActionDisabled = nameof(SectionActionDisabled);
        public const string SectionContent = nameof(SectionContent);
        public const string SectionHeaderImage = nameof(SectionHeaderImage);
        public const string SectionHeaderLabel = nameof(SectionHeaderLabel);
        public const string SectionNoHeadContent = nameof(SectionNoHeadContent);
        public const string SectionNoHeadView = nameof(SectionNoHeadView);
        public const string SectionNoTitlesView = nameof(SectionNoTitlesView);
        public const string SectionTitlesContent = nameof(SectionTitlesContent);
        public const string SectionView = nameof(SectionView);
    }
}
