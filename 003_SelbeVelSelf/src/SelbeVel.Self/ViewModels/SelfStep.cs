/*
 * Declares ten named steps whose implicit integer values follow declaration order, zero through
 * nine.
 */
namespace SelbeVel.Self.ViewModels;

public enum SelfStep
{
    Welcome, Terms, Key, Prepare, Bind, Ready, Install, Done, Wifi, Error
}
