using UnityEngine;
using Menus;

namespace Boot
{
    public static partial class MenusScene
    {
        static void BuildCareerScreens(Transform canvas)
        {
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerMainMenuScreen>(canvas));
            CareerSelectCupScreen selectCup = SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerSelectCupScreen>(canvas));
            selectCup.cupSelection = SceneBuilder.FillUILeaves(SceneBuilder.Child(selectCup.transform, "cupSelection").gameObject.AddComponent<CupSelectionWidget>());
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerContinueCupScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerConfirmAbandonCupScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerGarageMenuScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerGarageBuyCarScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerGarageBuyUpgradeScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerGarageConfigureCarScreen>(canvas));
            SceneBuilder.FillUILeaves(SceneBuilder.Screen<CareerCupFinishedScreen>(canvas));
        }
    }
}
