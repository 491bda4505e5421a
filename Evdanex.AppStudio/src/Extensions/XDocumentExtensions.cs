/*
 * Moves an XML element tree from one namespace to another in place. It renames every element in
 * the old namespace and rewrites namespace declarations whose value is the old namespace.
 */
using System.Linq;
using System.Xml.Linq;

// ReSharper disable once CheckNamespace
namespace Evdanex.AppStudio.Extensions {
  public static class XDocumentExtensions {
    /// <summary>
    /// Zmiania namespace
    /// 
    /// http://stackoverflow.com/questions/1140034/change-default-namespace-in-xelement-and-descendants
    /// http://stackoverflow.com/a/20448498
    /// </summary>
    public static void ReplaceNamespace(this XElement source, XNamespace xOldNamespace, XNamespace xNewNamespace) {
      if(xOldNamespace.NamespaceName == xNewNamespace.NamespaceName)
        return;

      // When the old namespace is empty, source gets an xmlns declaration for the new one, and
      // unqualified attributes keep their empty namespace.
      var b = xOldNamespace.NamespaceName == string.Empty;

      if(b)
        source.Add(new XAttribute("xmlns", xNewNamespace.NamespaceName));
      
      var nsxmlns = XNamespace.Get(XNamespace.Xmlns.NamespaceName);

      foreach(var el in source.DescendantsAndSelf()) {
        if(el.Name.NamespaceName == xOldNamespace.NamespaceName)
          el.Name = xNewNamespace.GetName(el.Name.LocalName);
      }

      foreach(var el in source.DescendantsAndSelf()) {
        // The attributes are copied to a list first because each non-declaration attribute is
        // removed and re-added, which moves it to the end of its element's attributes.
        foreach(var attr in el.Attributes().ToList()) {
          if(attr.Name.NamespaceName == nsxmlns || attr.IsNamespaceDeclaration) {
            if(attr.Value == xOldNamespace.NamespaceName)
              attr.Value = xNewNamespace.NamespaceName;
          } else {
            var n = attr.Name;

            if(! b)
              if(n.NamespaceName == xOldNamespace.NamespaceName)
                n = xNewNamespace.GetName(n.LocalName);

            attr.Remove();
            el.Add(new XAttribute(n, attr.Value));
          }
        }
      }
    }

  }
}
