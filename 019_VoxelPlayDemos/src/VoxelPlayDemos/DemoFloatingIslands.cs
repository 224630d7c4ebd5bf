/*
 * Declares an empty MonoBehaviour with no fields or callbacks, so attaching it adds no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;
using VoxelPlay;

namespace VoxelPlayDemos
{
    public class DemoFloatingIslands : MonoBehaviour
	{
	}
}
