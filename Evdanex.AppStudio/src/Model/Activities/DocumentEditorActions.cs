namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// The actions of DocumentEditor.
    /// </summary>
    public static class DocumentEditorActions
    {
        public const string Sign = DocumentEditor.ActionSign;
        public const string Transform = DocumentEditor.ActionTransform;
    }
}
