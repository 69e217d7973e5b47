using TMPro;
using UnityEngine;

namespace Shared.Menus
{
    // Gives this object's label the text of a localization key; LocalizeWidget again after a language change.
    public class UUILocalize : MonoBehaviour
    {
        public string locId = "";

        private void OnEnable()
        {
            LocalizeWidget();
        }

        public void LocalizeWidget()
        {
            GetComponent<TMP_Text>().text = LocalizationManager.Get(locId);
        }
    }
}
