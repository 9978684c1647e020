/*
 * Holds four public settings, with Range defaulting to 50.
 */
namespace ZaltaVio
{
    public sealed class ChestRules
    {
        public bool Personal;
        public bool CartsShips;
        public string BlockFlag;
        public float Range = 50f;
    }
}
