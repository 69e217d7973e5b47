// Namespaces of the studio framework that the game's files import but take no type from.
namespace Shared.BulletTime { }
namespace Shared.Car { }
namespace Shared.Debug { }
namespace Shared.Event { }
namespace Shared.Net { }
namespace Shared.ResultsScene { }
namespace Shared.Stats { }
