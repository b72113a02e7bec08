/*
 * Token kinds an HTML scanner can report: tag starts and ends, equal signs, names, atoms, text,
 * comments and end of input.
 */
using System.Windows;

namespace driverPackageControlCenter.Tools.HtmlConverter
{
    /// <summary>
    /// Internal, so only this assembly sees it; EOF marks the end of input, not an error.
    /// </summary>
    internal enum HtmlTokenType
    {
        OpeningTagStart, // Found &lt;  not followed by '/'    
        ClosingTagStart, // Found &lt;  followed by '/'    
        TagEnd,          // Found '>'    
        EmptyTagEnd,     // Found '/' followed by '&gt;'    
        EqualSign,       // Found '='    
        Name,            // HTML identifier    
        Atom,            // Unstructured text up to next special character    
        Text,            // Text content of element - all text up to next markup    
        Comment,         // Classic HTML comment  - ignored by browsers      
        EOF,              // End of file reached while parsing     
    }
}
