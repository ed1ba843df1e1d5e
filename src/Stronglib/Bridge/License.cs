namespace Stronglib.Bridge
{
    // Handed to the page as "license"; the page calls no member of it.
    public class License
    {
    }
}
