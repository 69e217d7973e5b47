using UnityEngine;

namespace Boot
{
    // The menus scene.
    public static class MenusScene
    {
        public static void Build()
        {
            new GameObject("Menus", typeof(Canvas));
        }
    }
}
