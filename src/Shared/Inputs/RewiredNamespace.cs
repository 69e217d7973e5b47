// RaceCar.cs imports Shared.Inputs.Rewired; no type of it is used. Because this namespace exists,
// code inside namespace Shared.Inputs must name the input plug-in's types global::Rewired.*.
namespace Shared.Inputs.Rewired
{
}
