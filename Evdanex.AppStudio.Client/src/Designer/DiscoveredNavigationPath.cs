/*
 * Turns a stored chain of joins into a NavigationPath and also renders the same joins as a
 * designer view. BuildNavigationPath copies each join with its property pairs into a Relation
 * chain, where each Relation points to the next one through FurtherRelation. GetView hands the
 * joins to RelationDesigner as a list.
 */
using System.Linq;
using Evdanex.AppStudio.Model;
using Evdanex.AppStudio.Runtime;
using Xamarin.Forms;

namespace Evdanex.AppStudio.Client.Designer
{
    public class DiscoveredNavigationPath : IViewBuilder
    {
        public string Name { get; set; }
        public object RelationName { get; set; }
        public MobileJoin[] Path { get; set; }

        internal NavigationPath BuildNavigationPath(string relationName)
        {
            NavigationPath path = new NavigationPath
            {
                Name = relationName,
                tidDisplayName = $@"={relationName}"
            };
            Relation lastRelation = null;
            // Walking backward lets each new Relation wrap the previous one. For Path [A, B], B is
            // built first, then A is built with FurtherRelation B, so path.Relation starts at A.
            // An empty Path leaves Relation null.
            for (int i = Path.Length - 1; i >= 0; i--)
            {
                MobileJoin mobileJoin = Path[i];
                // New join objects mean the built path shares no MobileJoin instances with Path.
                MobileJoin join = new MobileJoin
                {
                    LeftObjectName = mobileJoin.LeftObjectName,
                    RightObjectName = mobileJoin.RightObjectName
                };

                foreach (PropertyJoin propertyJoin in mobileJoin.PropertyJoins)
                {
                    join.PropertyJoins.Add(new PropertyJoin
                    {
                        LeftPropertyName = propertyJoin.LeftPropertyName,
                        RightPropertyName = propertyJoin.RightPropertyName
                    });
                }

                lastRelation = new Relation
                {
                    FurtherRelation = lastRelation,
                    Join = join
                };
            }

            path.Relation = lastRelation;

            return path;
        }

        public View GetView(MobileHost designerHost)
        {
            return new RelationDesigner(designerHost).BuildRelationTiles(null, Path.ToList(), showAdditionalSettings:false);
        }

    }
}
