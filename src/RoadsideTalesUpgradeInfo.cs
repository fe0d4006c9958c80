/*
 * Component holding one public string field, marked to run in edit mode as well.
 */
using UnityEngine;

[ExecuteAlways]
public class RoadsideTalesUpgradeInfo : MonoBehaviour
{
    public string assetUrl = "https://assetstore.unity.com/packages/tools/level-design/roadside-tales-pro-modular-fence-narrative-pack-spline-tool-350100";
}
