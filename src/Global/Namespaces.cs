// Namespaces that the game's files import but take no type from: they only need to exist.
namespace CarUpgrades { }
namespace Constants { }
namespace Cups { }
namespace ECS { }
namespace Game { }
namespace Game.Extensions { }
namespace Game.Menus { }
namespace Game.Messaging { }
namespace Game.ModeFSM { }
namespace Game.Msg { }
namespace Game.UISystem { }
namespace Rendering { }
namespace Utility { }
