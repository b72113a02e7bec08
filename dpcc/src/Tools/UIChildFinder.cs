/*
 * Searches the WPF visual tree depth first for the first descendant whose exact runtime type
 * matches and, when a name is given, whose Name matches; it returns null when nothing is found or
 * the reference is null.
 */
namespace driverPackageControlCenter.Tools
{
  using System.Windows;
  using System.Windows.Media;

  public static class UIChildFinder
  {
    public static DependencyObject FindChild(DependencyObject reference, string childName, System.Type childType)
    {
      DependencyObject foundChild = null;
      if (reference != null)
      {
        int childrenCount = VisualTreeHelper.GetChildrenCount(reference);
        for (int i = 0; i < childrenCount && foundChild == null; i++)
        {
          var child = VisualTreeHelper.GetChild(reference, i);
          // If the child is not of the request child type child
          if (child.GetType() != childType)
          {
            // recursively drill down the tree
            foundChild = FindChild(child, childName, childType);
          }
          else if (!string.IsNullOrEmpty(childName))
          {
            var frameworkElement = child as FrameworkElement;
            // If the child's name is set for search
            if (frameworkElement != null && frameworkElement.Name == childName)
            {
              foundChild = child;
              break;
            }
            // same type but another name: the target may sit inside it
            foundChild = FindChild(child, childName, childType);
          }
          else
          {
            // child element found.
            foundChild = child;
            break;
          }
        }
      }
      return foundChild;
    }
  }
}
