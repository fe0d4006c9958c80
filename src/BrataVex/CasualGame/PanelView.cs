/*
 * Mirrors this component's enabled state onto every object in otherPanels: enabling it activates
 * them all, and disabling it deactivates them all.
 */
using UnityEngine;

namespace BrataVex.CasualGame
{
    public class PanelView : MonoBehaviour
    {
        [SerializeField] private GameObject[] otherPanels;

        public void OnEnable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(true);
            }
        }

        public void OnDisable()
        {
            for (int i = 0; i < otherPanels.Length; i++)
            {
                otherPanels[i].SetActive(false);
            }
        }
    }
}
