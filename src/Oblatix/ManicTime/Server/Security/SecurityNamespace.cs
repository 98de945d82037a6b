// The security types of this namespace land with the user store; until then UiConfigurationExtensions'
// using line names it through this empty declaration.
namespace Oblatix.ManicTime.Server.Security
{
}
