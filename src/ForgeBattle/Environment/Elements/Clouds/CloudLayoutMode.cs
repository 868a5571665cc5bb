/*
 * Chooses how clouds are laid out: a regular grid or random clusters.
 */
using UnityEngine;

namespace ForgeBattle.Environment
{
    public enum CloudLayoutMode
    {
        SeaOfCloudsGrid,
        RandomClusters
    }
}
