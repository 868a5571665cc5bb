// The scenes' visual systems: the camera rig (phase views, cinematic mode, shake), the arena floor, the ability VFX system
// and the screen flash in the Gameplay scene; the hub's environment in the MainMenu scene.
using Forge.Core.Abilities.VFX;
using Forge.View.CameraSystems;
using Forge.View.UI.Menus;
using Forge.View.VFX;
using UnityEngine;

namespace Forge.Player
{
    public static partial class Scenes
    {
        static void GameplayVisuals(GameObject canvas, Transform benchFocus)
        {
            // ═══ Camera rig: CameraStateController moves the rig between the phases' views (BattleSequencer), the camera
            // inside it shakes (CameraJuice) ═══
            var camera = Roots.Find(r => r.name == "Main Camera");
            var rig = Root<CameraStateController>("CameraRig");
            rig.transform.position = benchFocus.position;
            camera.transform.SetParent(rig.transform, false);
            camera.transform.localPosition = Vector3.zero;
            camera.transform.localRotation = Quaternion.identity;
            rig.SetupProfile = Asset<CameraViewProfile>("Config/Camera/SetupProfile");
            rig.IntroProfile = Asset<CameraViewProfile>("Config/Camera/IntroProfile");
            rig.CombatProfile = Asset<CameraViewProfile>("Config/Camera/CombatProfile");
            Add<CameraCinematicMode>(rig.gameObject);
            Add<CameraJuice>(camera);

            // ═══ Arena floor: ArenaBoundsManager takes the arena's bounds from the renderers on the Ground layer ═══
            var ground = Roots.Find(r => r.name == "Ground");
            var size = ground.GetComponent<BoxCollider>().size / 2f;
            Add<MeshFilter>(ground).sharedMesh = new Mesh { name = "Ground", vertices = new[] { new Vector3(-size.x, 0f, -size.z), new Vector3(size.x, 0f, -size.z), new Vector3(-size.x, 0f, size.z), new Vector3(size.x, 0f, size.z) } };
            Add<MeshRenderer>(ground);

            Root<AbilityVFXSystem>("AbilityVFXSystem");
            View(canvas, "Views/Gameplay/ScreenFX");
        }

        static void MainMenuVisuals(LobbyPanelUI hub)
        {
            // ═══ The hub's background: the tabs, the carousel and the Hall of Fame swap it ═══
            var environment = Root<LobbyEnvironmentManager>("LobbyEnvironment");
            Set(hub, "_environmentManager", environment);
            Set(Find<HallOfFamePanelUI>(hub.gameObject, "HistoryTab/HallOfFame"), "_environmentManager", environment);
        }
    }
}
