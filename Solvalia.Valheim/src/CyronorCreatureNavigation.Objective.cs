using UnityEngine;

namespace Solvalia.Valheim
{
    internal static partial class CyronorCreatureNavigation
    {
        // Where the creature is heading: the creature it hunts, else the
        // structure it attacks.  Without either there is no route to shorten.
        private static bool TryGetObjective(BaseAI ai, out Vector3 objective)
        {
            objective = Vector3.zero;
            Character target = ai.GetTargetCreature();
            // When the m_targetStatic field could not be resolved, only hunted creatures count as
            // objectives.
            StaticTarget structure = ai is MonsterAI monster && TargetStaticRef != null
                ? TargetStaticRef(monster)
                : null;
            // A hunted creature takes precedence over an attacked structure.
            if (target != null)
                objective = target.transform.position;
            else if (structure != null)
                objective = structure.transform.position;
            else
                return false;
            return true;
        }
    }
}
