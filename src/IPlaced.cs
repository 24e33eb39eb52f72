// The plug-in's own interface IPlaced, written from its users.
namespace CysaRa.Content
{
    /// <summary>A component that is told when the piece it sits on has been placed.</summary>
    internal interface IPlaced
    {
        void OnPlaced();
    }
}
