// Stand-in for the Cinemachine package: the game only names the free-look camera type (for its Lua
// binding list).
namespace Cinemachine
{
    public partial class CinemachineFreeLook : UnityEngine.MonoBehaviour { }
}
