/*
 * Static helpers that scale a character's health, pick a ground point near a position and count
 * nearby players with a floor of one.
 */
using UnityEngine;

namespace BuffedMonsters.Utils
{
    public static class Helper
    {
        public static float ChangeHealth(Character character, float health, float scale)
        {
	        // This boss gets 65% of the scale.
	        if (character.m_name == "$enemy_bonemass")
	        {
		        scale *= 0.65f;
	        }
	        if (!character.IsBoss())
	        {
		        // For example, health 100, scale 2 and level 5 give 100 × 2 × 5 / 2 = 500, while
		        // bosses skip the level factor.
		        return health * scale*character.GetLevel() / 2f;
	        }
	        return health*scale;
        }

        public static Vector3 GetRandomLocationWithinRadius(Vector3 point, float radius)
        {
	        var randomCircle = Random.insideUnitCircle * radius;
	        var randomLocation = point + new Vector3(randomCircle.x, 0, randomCircle.y);
	        randomLocation.y = ZoneSystem.instance.GetSolidHeight(randomLocation);
	        return randomLocation;
        }
		
        
        public static int GetPlayersInRange(Vector3 position, float radius)
        {
	        int playersInRange = Player.GetPlayersInRangeXZ(position, radius);
	        if (playersInRange < 1) //Hard limits
	        {
		        playersInRange = 1;
	        }
	        return playersInRange;
        }
        
    }
}
