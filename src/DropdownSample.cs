/*
 * A button handler writes both dropdowns' selected indices into a label. If the placeholder
 * dropdown's value is below zero, it shows an error message instead.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DropdownSample : MonoBehaviour
{
    [SerializeField]
    TextMeshProUGUI text;

    [SerializeField]
    TMP_Dropdown dropdownWithoutPlaceholder; //Dropdown without a placeholder option

    [SerializeField]
    TMP_Dropdown dropdownWithPlaceholder; //Dropdown with a placeholder option

    public void OnButtonClick()
    {
        text.text = dropdownWithPlaceholder.value > -1 ? $"Selected values:\n{dropdownWithoutPlaceholder.value} - {dropdownWithPlaceholder.value}" : $"Error: Please make a selection";
    }
}
