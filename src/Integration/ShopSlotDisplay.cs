/*
 * Builds an inactive cube rack for slot stock and keeps the sale state of a slot material piece.
 * SlotMaterial is marked for sale from its Photon instantiation data. Later price changes travel
 * from the host through a buffered RPC, and receivers apply them only when they come from the
 * master client.
 */
using Photon.Pun;
using UnityEngine;

namespace WeaponUpgradeStation.Integration
{
    internal sealed class ShopSlotDisplay : MonoBehaviour
    {
        internal static GameObject CreateRack(bool networked)
        {
            GameObject rack = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Deactivating first keeps the added components from starting until the rack is
            // activated.
            rack.SetActive(false);
            rack.name = "Weapon Upgrade Slot Stock";
            rack.transform.localScale = new Vector3(1.55f, 0.07f, 0.45f);
            if (networked)
            {
                var view = rack.AddComponent<PhotonView>();
                // With synchronization off, the view streams no state updates.
                view.Synchronization = ViewSynchronization.Off;
            }
            rack.AddComponent<ShopSlotDisplay>();
            return rack;
        }
    }

    internal sealed class SlotMaterial : MonoBehaviour, IPunInstantiateMagicCallback
    {
        internal bool Banked { get; set; }
        internal bool ForSale { get; set; }
        internal int PriceThousands { get; set; }

        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var data = info.photonView.InstantiationData;
            // Only a four-entry payload whose fourth entry is a non-negative int marks the piece
            // for sale, and that int is the price in thousands.
            if (data != null && data.Length == 4 && data[3] is int price && price >= 0)
            {
                ForSale = true;
                PriceThousands = price;
                RunUpgradeInventory.TrackShopCube(this);
            }
        }
        internal void SetSalePrice(int price)
        {
            PriceThousands = price;
            // The price is always set locally. Only a host with a registered view (ViewID above
            // zero) broadcasts it, and OthersBuffered also reaches players who join later.
            if (MultiplayerSession.CanHost && TryGetComponent(out PhotonView view) &&
                view.ViewID > 0)
                view.RPC(nameof(ReceiveSalePrice), RpcTarget.OthersBuffered, price);
        }

        [PunRPC]
        private void ReceiveSalePrice(int price, PhotonMessageInfo info)
        {
            // Ignored unless the master client sent it and this piece was already marked for sale.
            if (ForSale && price >= 0 && info.Sender == PhotonNetwork.MasterClient)
            {
                PriceThousands = price;
                RunUpgradeInventory.RefreshShopCost();
            }
        }
    }
}
