using Mirror;
using UnityEngine;

namespace ChaosNight {
    public sealed partial class ChaosBodyRepair {
        /// <summary>
        /// The native repair redraws the parts through these PlayerOrgans fields, so each must point
        /// at this player: the four part models under the player's own object, the controller and
        /// profile it was given, its own rigidbody, and the other helpers present.
        /// </summary>
        static bool NativeReferences(NetworkIdentity identity, PlayerProfile profile, PlayerOrgans organs, PlayerController controller) {
            if (identity == null || profile == null || organs == null || controller == null) return false;
            var body = OrganRigidbody.GetValue(organs) as Component;
            return OwnModel(LeftModel.GetValue(organs) as GameObject, identity) && OwnModel(RightModel.GetValue(organs) as GameObject, identity) &&
                OwnModel(BodyModel.GetValue(organs) as GameObject, identity) && OwnModel(MouthModel.GetValue(organs) as GameObject, identity) &&
                object.ReferenceEquals(OrganController.GetValue(organs), controller) && object.ReferenceEquals(OrganProfile.GetValue(organs), profile) &&
                body != null && body.transform.IsChildOf(identity.transform) &&
                Bound(OrganDrag.GetValue(organs)) && Bound(OrganSettings.GetValue(organs)) && Bound(OrganEyesUI.GetValue(organs));
        }
        /// <summary>
        /// A destroyed Unity object still holds a reference but compares equal to null.
        /// </summary>
        static bool Bound(object value) { return value is Object unity ? unity != null : value != null; }
    }
}
