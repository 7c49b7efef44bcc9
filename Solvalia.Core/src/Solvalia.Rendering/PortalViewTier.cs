/*
 * Four portal view tiers, ordered High to Minimal, valued 0 to 3.
 */
namespace Solvalia.Rendering
{
    public enum PortalViewTier { High, Medium, Low, Minimal }
}
