// Stand-in for the LeanTween plug-in: the game only names the LeanTween type (for its Lua binding
// list).
public partial class LeanTween : UnityEngine.MonoBehaviour { }
