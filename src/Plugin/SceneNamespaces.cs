// Namespaces the battle files import; the scene builder and terrain classes come into them as they are written.
namespace TabsBannerlord.SceneBuilder { }
namespace TabsBannerlord.Terrain { }
