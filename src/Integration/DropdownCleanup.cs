/*
 * On destroy, removes Group's object too, unless Group sits directly under this object and is
 * destroyed with it.
 */
using System;
using DSP_Mod_Settings.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace DSP_Mod_Settings.Integration
{
    internal sealed class DropdownCleanup : MonoBehaviour
    {
        public RectTransform Group;

        private void OnDestroy()
        {
            if (Group != null && Group.parent != transform) UnityEngine.Object.Destroy(Group.gameObject);
        }
    }
}
