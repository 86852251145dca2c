// Stand-in for SQLiteNetExtensions' TextBlob attribute (the package is not served here): the property is
// left out of the table, as sqlite-net's Ignore does.
using SQLite;

namespace SQLiteNetExtensions.Attributes
{
    public class TextBlobAttribute : IgnoreAttribute
    {
        public TextBlobAttribute(string textProperty) { }
    }
}
