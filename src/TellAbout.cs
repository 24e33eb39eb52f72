// What a village message is about: nothing more than its own words, or the place it is told at, named first.
namespace CysaRa.Content
{
    internal enum TellAbout
    {
        Nothing = 0,
        This = 1,
    }
}
