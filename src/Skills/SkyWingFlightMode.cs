/*
 * Eight flight states; Hidden is first, so it is the enum's default value 0.
 */
namespace CharacterProgressionMod.Skills
{
    internal enum SkyWingFlightMode
    {
        Hidden,
        Takeoff,
        Hover,
        Flight,
        Climb,
        Glide,
        Descent,
        Folding
    }
}
