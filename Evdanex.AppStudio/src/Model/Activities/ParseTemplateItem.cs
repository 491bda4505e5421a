namespace Evdanex.AppStudio.Model.Activities
{
    /// <summary>
    /// One value read from a text by Text's ParseTemplate: the name of the template field and the
    /// text it matched.
    /// </summary>
    public class ParseTemplateItem
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
