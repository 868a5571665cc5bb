/*
 * An empty Unity PropertyAttribute that can tag serialized fields for custom inspector drawing.
 */
using UnityEngine;
namespace Forge.Core.Attributes
{
    public class SpeciesIdAttribute : PropertyAttribute
    {
    }
}
