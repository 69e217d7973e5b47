// Namespaces of the networking layer that the game's files import but take no type from.
namespace Shared.Networking.Messages { }
namespace Shared.Networking.P2P { }
namespace Shared.Networking.Steam { }
