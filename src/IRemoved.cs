// The plug-in's own interface IRemoved, written from its users.
namespace CysaRa.Content
{
    /// <summary>A component that is told when the piece it sits on is taken away.</summary>
    internal interface IRemoved
    {
        void OnRemoved();
    }
}
