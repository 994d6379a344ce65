// Stand-in for Photon Fusion's Il2Cpp interop: the player a network message came from.
namespace Il2CppFusion;

public struct PlayerRef { }
