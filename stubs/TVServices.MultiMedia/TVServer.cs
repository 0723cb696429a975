// Stand-in for the TV engine's server object: nothing of it is used but its constructor.
namespace TVServices.MultiMedia
{
    public class TVServer
    {
    }
}
