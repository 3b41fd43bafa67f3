/*
 * Holds a spawned pickup's choice state and tries menu conversion on Start.
 */
using UnityEngine;

namespace HurricaneDifficulty;

sealed class ChoicePickupContext : MonoBehaviour
{
    internal ChoiceArtifactModule.Context Value;
    internal bool Converted;

    void Start() => ChoiceArtifactModule.ConvertDirect(this);
}
