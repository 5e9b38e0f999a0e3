// Stand-in for the game's agent base class and its AI graph course node (the level's one area).
namespace Agents
{
    /// <summary>A player or an enemy in the level.</summary>
    public partial class Agent : UnityEngine.Component { }
}

namespace AIGraph
{
    public partial class AIG_CourseNode : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }
}
