/*
 * Lists the two frame kinds, Wood and Bronze, as an enum.
 */
namespace Hourglass.Gameplay
{
    public enum Frame { Wood, Bronze }
}
