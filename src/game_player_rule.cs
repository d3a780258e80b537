/*
 * Holds one level objective, whose action string selects both a display label and a completion
 * test. The test looks up an entity by map id through the level, or checks the referenced pickup.
 * is_completed computes the result on each call and does not set the completed field.
 */
using UnityEngine;

public class game_player_rule
{
    public game_level level;
    public string action = "none";
    public int entity_map_id = -1;
    public game_pickup pickup;

    public bool completed = false;

    /// <summary>
    /// Maps the four known actions to upper-case labels; any other action yields an empty string.
    /// </summary>
    public string getRuleName()
    {
        if(action == "kill")
        {
            return "KILL";
        }

        if(action== "protect")
        {
            return "PROTECT";
        }

        if (action == "rescue")
        {
            return "RESCUE";
        }

        if (action == "take")
        {
            return "TAKE";
        }

        return "";
    }
    public bool is_completed()
    {
        if (action == "kill")
        {
            // Kill counts as done when the entity cannot be found or is dead, but never while it
            // is marked rescued.
            game_entity entity = level.get_entity_by_map_id(entity_map_id);
            if (entity == null)
            {
                return true;
            }

            if (entity.rescued) { return false; }
            if (entity.alive == false)
            {
                return true;
            }

            return false;
        }

        if (action == "protect")
        {
            // Protect counts as done only when the entity is rescued or cannot be found; being
            // alive or dead alone does not change the result.
            game_entity entity = level.get_entity_by_map_id(entity_map_id);
            if (entity == null)
            {
                return true;
            }

            if (entity.rescued) { return true; }

            // Must be rescues, so do not fail which both alive or dead

            return false;
        }

        if (action == "rescue")
        {
            // Rescue uses the same test as protect.
            game_entity entity = level.get_entity_by_map_id(entity_map_id);
            if (entity == null)
            {
                return true;
            }

            if (entity.rescued) { return true; }

            // Must be rescues, so do not fail which both alive or dead

            return false;
        }

        if (action == "take")
        {
            // Take counts as done when there is no pickup or it is no longer alive, which happens
            // once Take has been called on it.
            if (pickup == null)
            {
                return true;
            }

            if (pickup.alive)
            {
                return false;
            }

            return true;
        }

        // Any other action string, including "none", counts as completed.
        return true;
    }
}
