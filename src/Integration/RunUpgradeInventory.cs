/*
 * Keeps a per-run store of banked upgrade materials, bought slot cubes and upgraded weapon states
 * by patching the game's extraction, shop, item-naming, run-reset and save methods through
 * Harmony, with every game member found by reflection. Install resolves those members and patches;
 * if any lookup fails, _ready stays false and every hook returns at once. Extraction moves
 * materials into the store, PlaceStock spawns them back as banked items, and the shop flow places
 * five for-sale slot cubes, adds their price to the checkout cost and receipt, and turns a
 * purchase into stored cubes. The store is written to and read from an XML file per save, tied to
 * the save's checkpoint level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using WeaponUpgradeStation.Upgrades;

namespace WeaponUpgradeStation.Integration {
/// <summary>
/// _slots counts stored slot cubes, Materials counts banked materials by type, and Weapons maps a
/// native item instance name to its upgrade state. ShopStock holds cubes placed for sale. Once
/// _rack is set, shop stock is not built again.
/// </summary>
internal static class RunUpgradeInventory { private static GameObject _rack; private static int _slots; private static bool _ready; private static readonly Dictionary<UpgradeType,int> Materials=new Dictionary<UpgradeType,int>(); private static readonly Dictionary<string,WeaponUpgradeState> Weapons=new Dictionary<string,WeaponUpgradeState>(StringComparer.Ordinal); private static readonly List<SlotMaterial> ShopStock=new List<SlotMaterial>(5); private static Type _attributes=null,_roomVolume=null,_itemVolume=null; private static FieldInfo _id=null,_checkoutRoom=null,_isShop=null,_isExtractionRoom=null,_secretShopVolume=null,_shopCost=null; private static MethodInfo _updateCost=null; private static Func<bool> _multiplayer=null,_inShop=null; private static Func<int> _currency=null; private static Func<int,int> _setCurrency=null; private static ManualLogSource _log=null; private static FieldInfo _saveName=null; private static MethodInfo _saveLevel=null;
/// <summary>
/// Field and Method throw when a member is missing or has another type, so any mismatch ends
/// Install before _ready is set. Patches already applied then stay, but each hook returns early.
/// Save hooks are tried only after this succeeds.
/// </summary>
internal static void Install(Harmony harmony,ManualLogSource log){ try{Type extraction=AccessTools.TypeByName("ExtractionPoint"),shop=AccessTools.TypeByName("ShopManager"),semi=AccessTools.TypeByName("SemiFunc"),punManager=AccessTools.TypeByName("PunManager");_attributes=AccessTools.TypeByName("ItemAttributes");_roomVolume=AccessTools.TypeByName("RoomVolume");_id=Field(_attributes,"instanceName",typeof(string));_checkoutRoom=Field(extraction,"roomVolume",typeof(GameObject));_isShop=Field(extraction,"isShop",typeof(bool));_isExtractionRoom=Field(_roomVolume,"Extraction",typeof(bool));_itemVolume=AccessTools.TypeByName("ItemVolume");_secretShopVolume=AccessTools.Field(_itemVolume,"itemSecretShopType");if(_secretShopVolume==null||!_secretShopVolume.FieldType.IsEnum){throw new InvalidOperationException("Unexpected shop volume type.");}_shopCost=Field(shop,"totalCost",typeof(int));_updateCost=Method(semi,"ShopUpdateCost",typeof(void));_multiplayer=(Func<bool>)Method(semi,"IsMultiplayer",typeof(bool)).CreateDelegate(typeof(Func<bool>));_inShop=(Func<bool>)Method(semi,"RunIsShop",typeof(bool)).CreateDelegate(typeof(Func<bool>));_currency=(Func<int>)Method(semi,"StatGetRunCurrency",typeof(int)).CreateDelegate(typeof(Func<int>));_setCurrency=(Func<int,int>)Method(semi,"StatSetRunCurrency",typeof(int),typeof(int)).CreateDelegate(typeof(Func<int,int>));_log=log;harmony.Patch(Method(extraction,"DestroyAllPhysObjectsInHaulList",typeof(void)),prefix:Hook("ExtractMaterials"));harmony.Patch(Method(extraction,"DestroyAllPhysObjectsInShoppingList",typeof(void)),postfix:Hook("BuyCubes"));harmony.Patch(Method(extraction,"ShopHasItems",typeof(bool)),postfix:Hook("IncludeCubes"));harmony.Patch(Method(shop,"ShopCheck",typeof(void)),postfix:Hook("IncludeCost"));harmony.Patch(Method(extraction,"ShopSetup",typeof(void)),postfix:Hook("QueueShopStock"));harmony.Patch(Method(punManager,"UpdateShoppingListRPC",typeof(void),typeof(int),typeof(string[]),typeof(int[]),AccessTools.TypeByName("Photon.Pun.PhotonMessageInfo")),prefix:Hook("IncludeReceipt"));harmony.Patch(Method(punManager,"SetItemNameLOGIC",typeof(void),typeof(string),typeof(int),_attributes),postfix:Hook("RestoreWeapon"));harmony.Patch(Method(AccessTools.TypeByName("RunManager"),"ResetProgress",typeof(void)),postfix:Hook("Clear"));_ready=true;log.LogInfo("Run upgrade inventory hooks installed.");InstallSaveHooks(harmony); }catch(Exception exception){log.LogWarning("Run upgrade inventory hooks unavailable: "+exception.Message);} }
/// <summary>
/// Looks for the item attributes in children, including inactive ones. Without a non-empty instance
/// name nothing is stored here, and the weapon can only be recorded later through RestoreWeapon.
/// </summary>
internal static void RememberWeapon(Rigidbody weapon,WeaponSlots slots){ if(!_ready){return;} Component attributes=weapon.GetComponentInChildren(_attributes,true); if(attributes!=null) { string id=_id.GetValue(attributes) as string; if(!string.IsNullOrEmpty(id)) { RecordWeapon(id,slots.State);return; } } _log.LogInfo("Run upgrade inventory awaiting a native item ID for "+weapon.name+"."); }
/// <summary>
/// A later call with the same id replaces the earlier state.
/// </summary>
private static void RecordWeapon(string id,WeaponUpgradeState state){ Weapons[id]=state; _log.LogInfo("Run upgrade inventory recorded weapon "+id+", "+state.SlotCount+" slots."); }
/// <summary>
/// Returns the one key that starts with itemName plus "/" and is also in registered. With none, or
/// more than one, it returns null. For example, registered "Gun/1" and "Gun/2" both match "Gun", so
/// the result is null.
/// </summary>
internal static string FindSingleUpgradedId(string itemName,Dictionary<string,int> registered){ string found=null,prefix=itemName+"/"; foreach(string key in Weapons.Keys){ if(key.StartsWith(prefix,StringComparison.Ordinal) && registered.ContainsKey(key)) { if(found!=null){return null;} found=key; } } return found; }
/// <summary>
/// Postfix on SetItemNameLOGIC, with name, view id and attributes as arguments. In multiplayer only
/// the master client acts, and it finds the attributes through the PhotonView id. A weapon that
/// already has slots keeps them, and is only recorded if its name is new. Otherwise any stored
/// state is applied, adding WeaponSlots if needed, and the battery capacity and network state are
/// updated.
/// </summary>
private static void RestoreWeapon(string __0,int __1,Component __2){ if(!_ready||string.IsNullOrEmpty(__0)){return;} Component attributes=__2; if(_multiplayer()) { if(!Photon.Pun.PhotonNetwork.IsMasterClient){return;} Photon.Pun.PhotonView view=Photon.Pun.PhotonView.Find(__1); attributes=view!=null?view.GetComponent(_attributes):null; } if(attributes==null){return;} Rigidbody weapon=attributes.GetComponentInParent<Rigidbody>(); if(weapon==null){return;} WeaponSlots slots=weapon.GetComponent<WeaponSlots>(); if(slots!=null&&slots.State.SlotCount>0) { if(!Weapons.ContainsKey(__0)){RecordWeapon(__0,slots.State);} return; } if(Weapons.TryGetValue(__0,out WeaponUpgradeState state)){ WeaponSlots target=slots??weapon.gameObject.AddComponent<WeaponSlots>(); target.State=state; WeaponBatteryPatch.ApplyCapacity(weapon,state,true); MultiplayerSession.PublishWeapon(weapon,target); _log.LogInfo("Run upgrade inventory restored weapon "+__0+", "+state.SlotCount+" slots."); } }
/// <summary>
/// Catches everything so a failure cannot break the game method this prefix runs before.
/// </summary>
private static void ExtractMaterials(Component __instance){ try{StoreExtractedMaterials(__instance);}catch(Exception exception){_log.LogWarning("Run upgrade inventory could not collect materials: "+exception.Message);} }
/// <summary>
/// Runs as a prefix, before the haul list is destroyed, and skips shop checkouts and non-host
/// clients. Only drops inside this checkout's extraction room count. Unbanked drops raise the
/// stored count, for example from 2 to 3. Banked drops were spawned from the store, so they are
/// only removed and not counted twice.
/// </summary>
private static void StoreExtractedMaterials(Component __instance){ if(!_ready||_multiplayer()&&!MultiplayerSession.CanHost||(_isShop.GetValue(__instance) is bool value)&&value){return;} Component extractionRoom=GetRoom(__instance); if(extractionRoom==null){return;} foreach(UpgradeMaterialDrop drop in UnityEngine.Object.FindObjectsByType<UpgradeMaterialDrop>(FindObjectsSortMode.None)){ if(!IsInExtraction(drop,extractionRoom)){continue;} Materials.TryGetValue(drop.Type,out int stored); if(!drop.Banked){Materials[drop.Type]=++stored;} Remove(drop); _log.LogInfo("Run upgrade inventory extracted "+drop.Type+". Stored: "+stored+"."); } }
/// <summary>
/// Spawns slot cubes first, then each material as many times as its count. One running index keeps
/// every item in its own grid position. All are marked Banked, so extraction does not count them
/// again and using them lowers the store.
/// </summary>
internal static void PlaceStock(Vector3 origin,Vector3 right,Vector3 forward){ if(!_ready){return;} int index=0; for(int i=0;i<_slots;i++){UpgradeMaterialDrop.SpawnSlotMaterial(StockPosition(origin,right,forward,index++)).Banked=true;} foreach(KeyValuePair<UpgradeType,int> material in Materials){for(int i=0;i<material.Value;i++){UpgradeMaterialDrop.SpawnMaterial(material.Key,StockPosition(origin,right,forward,index++)).GetComponent<UpgradeMaterialDrop>().Banked=true;}} if(index>0){_log.LogInfo("Run upgrade inventory returned "+index+" stored materials to the truck ("+_slots+" slot cubes).");} }
/// <summary>
/// Uses a grid of 5 across and 3 deep, 0.3 apart, with each layer of 15 items set 0.28 higher. For
/// index 16: 16%5=1 gives -0.3 right, 16/5=3 and 3%3=0 give -0.3 forward, and 16/15=1 gives a
/// height of 0.53.
/// </summary>
private static Vector3 StockPosition(Vector3 origin,Vector3 right,Vector3 forward,int index){return origin+right*((index%5-2)*0.3f)+forward*((index/5%3-1)*0.3f)+Vector3.up*(0.25f+index/15*0.28f);}
/// <summary>
/// The slot count drops only for a banked cube, and never below zero.
/// </summary>
internal static void Consume(UpgradeMaterialDrop material,SlotMaterial slot){ConsumeMaterial(material);if(slot.Banked&&_slots>0){_slots--;}}
/// <summary>
/// Two materials become one stored slot cube. The result is marked Banked so a later Consume takes
/// it back off _slots.
/// </summary>
internal static void RecordExchange(UpgradeMaterialDrop first,UpgradeMaterialDrop second,SlotMaterial result){ConsumeMaterial(first);ConsumeMaterial(second);_slots++;result.Banked=true;}
/// <summary>
/// Only banked materials lower the store, and a count already at zero is left as it is.
/// </summary>
private static void ConsumeMaterial(UpgradeMaterialDrop material){ if(material.Banked&&Materials.TryGetValue(material.Type,out int amount)&&amount>0){Materials[material.Type]=amount-1;} }
/// <summary>
/// Postfix on ShopSetup that acts only for shop checkouts. Placement is deferred to a coroutine.
/// </summary>
private static void QueueShopStock(MonoBehaviour __instance){ if(!_ready||!((_isShop.GetValue(__instance) is bool value)&&value)){return;} __instance.StartCoroutine(PlaceShopStock(__instance)); }
/// <summary>
/// Waits one second. In multiplayer, the master waits up to 30 real seconds for the session to
/// become usable, and anyone who cannot host stops. It then checks again that the checkout still
/// exists, the run is still in the shop and no rack was built meanwhile.
/// </summary>
private static IEnumerator PlaceShopStock(Component checkout){ yield return new WaitForSeconds(1f); if(_multiplayer()){float deadline=Time.realtimeSinceStartup+30f;while(checkout!=null&&(PhotonNetwork.IsMasterClient&&!MultiplayerSession.CanUse)&&Time.realtimeSinceStartup<deadline){yield return null;} if(!MultiplayerSession.CanHost){yield break;}} if(checkout==null||!_inShop()||_rack!=null){yield break;} try{BuildShopStock(checkout);}catch(Exception exception){_log.LogWarning("Run upgrade inventory could not place shop stock: "+exception.Message);} }
/// <summary>
/// Picks the highest item volume in the checkout's scene whose secret-shop enum value is 0, within
/// 12 units of the checkout and no more than 1.6 above it. Without one, the rack goes 2.1 to the
/// checkout's right and 0.7 up. A small overlap test on the Default layer lifts the spot by 0.2. In
/// a room the rack and cubes are spawned through the network, and offline they are local and
/// parented to the checkout. Stale entries are dropped before the five cubes, 0.28 apart, are
/// tracked. The price is in thousands, so a setting of 5 logs "5,000 dollars".
/// </summary>
private static void BuildShopStock(Component checkout){ Component shelf=null; foreach(UnityEngine.Object candidate in UnityEngine.Object.FindObjectsByType(_itemVolume,FindObjectsSortMode.None)){ if(!(candidate is Component component)||component==null||component.gameObject.scene!=checkout.gameObject.scene){continue;} if(Convert.ToInt32(_secretShopVolume.GetValue(component))!=0){continue;} Vector3 offset=component.transform.position-checkout.transform.position; if(offset.sqrMagnitude>12f*12f||offset.y>1.6f){continue;} if(shelf==null||component.transform.position.y>shelf.transform.position.y){shelf=component;} } if(shelf==null){_log.LogInfo("Run upgrade inventory found no nearby storefront shelf volume. Using an extra rack beside checkout.");} Transform anchor=shelf!=null?shelf.transform:checkout.transform; Vector3 right=Vector3.ProjectOnPlane(anchor.right,Vector3.up).normalized; if(right==Vector3.zero){right=Vector3.right;} Vector3 position=shelf!=null?anchor.position+Vector3.up*0.55f:anchor.position+right*2.1f+Vector3.up*0.7f; if(Physics.CheckBox(position,new Vector3(0.04f,0.04f,0.04f),Quaternion.identity,LayerMask.GetMask("Default"),QueryTriggerInteraction.Ignore)){position+=Vector3.up*0.2f;} if(_rack!=null){return;} int price=Plugin.Settings.SlotPriceThousands; Quaternion rotation=Quaternion.LookRotation(Vector3.Cross(right,Vector3.up)); GameObject rack;if(MultiplayerSession.InRoom){rack=MultiplayerSession.SpawnShopRack(position,rotation);}else{rack=ShopSlotDisplay.CreateRack(false);rack.transform.SetPositionAndRotation(position,rotation);rack.transform.SetParent(checkout.transform,true);rack.SetActive(true);} _rack=rack; ShopStock.RemoveAll(cube=>cube==null||cube.gameObject.scene!=checkout.gameObject.scene);for(int i=0;i<5;i++){Vector3 shelfPosition=rack.transform.position+rack.transform.right*((i-2)*0.28f)+Vector3.up*0.16f;SlotMaterial cube=MultiplayerSession.InRoom?MultiplayerSession.SpawnMaterial(null,shelfPosition,price).GetComponent<SlotMaterial>():UpgradeMaterialDrop.SpawnSlotMaterial(shelfPosition);cube.PriceThousands=price;cube.ForSale=true;TrackShopCube(cube);} rack.GetComponent<ShopSlotDisplay>().StartCoroutine(RefreshCheckout());_log.LogInfo("Run upgrade inventory placed five slot cubes in shop at "+(price*1000L).ToString("N0")+" dollars each, position "+position+"."); }
/// <summary>
/// Skips duplicates so a cube's price is never counted twice.
/// </summary>
internal static void TrackShopCube(SlotMaterial cube) { if(!ShopStock.Contains(cube)){ShopStock.Add(cube);} }
/// <summary>
/// Polls every 0.2 seconds while the run is in the shop, and recalculates the shop cost only when
/// the number of for-sale cubes in extraction rooms changes. It runs on the rack's component, so
/// destroying the rack ends it.
/// </summary>
private static IEnumerator RefreshCheckout(){ int previous=0; var interval=new WaitForSeconds(0.2f); while(_inShop()){int count=ShopCubes(null).Count;if(count!=previous){previous=count;_updateCost.Invoke(null,null);}yield return interval;} }
/// <summary>
/// Only changes false to true, when this checkout's room holds for-sale cubes.
/// </summary>
private static void IncludeCubes(Component __instance,ref bool __result){ if(_ready&&!__result&&(!_multiplayer()||MultiplayerSession.CanUse)&&(_isShop.GetValue(__instance) is bool value)&&value){__result=ShopCubes(GetRoom(__instance)).Count>0;} }
/// <summary>
/// Adds cube prices, which are in thousands like totalCost, after ShopCheck. The sum is done as a
/// long and capped at int.MaxValue, so the checked cast cannot throw. A null room counts cubes in
/// any extraction room.
/// </summary>
private static void IncludeCost(Component __instance){ if(!_ready||_multiplayer()&&!MultiplayerSession.CanUse||!_inShop()){return;} long total=(int)_shopCost.GetValue(__instance)+GetSlotCost(ShopCubes(null)); _shopCost.SetValue(__instance,checked((int)Math.Min(int.MaxValue,total))); }
/// <summary>
/// Prefix on the shopping-list RPC that raises the total and adds one receipt line, "Slot material
/// xN", carrying their combined cost. Resize puts new arrays in the ref parameters. For example,
/// two cubes at 5 add 10 to the total and an entry of 10.
/// </summary>
private static void IncludeReceipt(ref int __0,ref string[] __1,ref int[] __2){ if(!_ready||_multiplayer()&&!MultiplayerSession.CanUse||!_inShop()){return;} List<SlotMaterial> cubes=ShopCubes(null);int count=cubes.Count;if(count==0){return;} long cost=GetSlotCost(cubes);int safeCost=checked((int)Math.Min(int.MaxValue,cost));__0=checked((int)Math.Min(int.MaxValue,__0+(long)safeCost));Array.Resize(ref __1,__1.Length+1);Array.Resize(ref __2,__2.Length+1);__1[__1.Length-1]="Slot material x"+count;__2[__2.Length-1]=safeCost; }
/// <summary>
/// Runs after the shop list is destroyed, for cubes in this checkout's room only. If the total
/// exceeds funds, nothing is bought. For example, with funds of 20 and two cubes at 5, funds become
/// 10, _slots rises by 2 and the cubes are removed.
/// </summary>
private static void BuyCubes(Component __instance){ if(!_ready||_multiplayer()&&!MultiplayerSession.CanHost||!((_isShop.GetValue(__instance) is bool value)&&value)){return;} List<SlotMaterial> purchased=ShopCubes(GetRoom(__instance));long cost=GetSlotCost(purchased);int funds=_currency();if(purchased.Count==0||cost>funds){return;}if(cost>0L){_setCurrency(checked((int)(funds-cost)));}_slots=checked(_slots+purchased.Count);foreach(SlotMaterial cube in purchased){Remove(cube);}RefreshShopCost();_log.LogInfo("Run upgrade inventory purchased "+purchased.Count+" slot cubes for "+(cost*1000L).ToString("N0")+" dollars. Stored: "+_slots+". Funds: "+funds+"K -> "+_currency()+"K."); }
/// <summary>
/// Only singleplayer or a host that can host triggers the cost update.
/// </summary>
internal static void RefreshShopCost(){ if(_ready&&(!_multiplayer()||MultiplayerSession.CanHost)){_updateCost.Invoke(null,null);} }
private static long GetSlotCost(List<SlotMaterial> cubes){long cost=0L;foreach(SlotMaterial cube in cubes){cost+=cube.PriceThousands;}return cost;}
/// <summary>
/// A null room accepts any extraction room. Destroyed, inactive or not-for-sale cubes are left out.
/// </summary>
private static List<SlotMaterial> ShopCubes(Component room){List<SlotMaterial> cubes=new List<SlotMaterial>();foreach(SlotMaterial cube in ShopStock){if(cube!=null&&cube.gameObject.activeInHierarchy&&cube.ForSale&&IsInExtraction(cube,room)){cubes.Add(cube);}}return cubes;}
/// <summary>
/// Looks for the room volume under the checkout's room object first, then in its parents. It
/// returns null when the field holds no GameObject.
/// </summary>
private static Component GetRoom(Component extraction){ var room = (_checkoutRoom.GetValue(extraction) as GameObject)?.GetComponentInChildren(_roomVolume,true); if (room != null) return room; var roomObject=_checkoutRoom.GetValue(extraction) as GameObject;if(roomObject==null){return null;}return roomObject.GetComponentInParent(_roomVolume); }
/// <summary>
/// Casts a 0.05 sphere on the RoomVolume layer that includes triggers. A hit counts only if its
/// room volume is flagged as extraction and, when a room is given, is that room.
/// </summary>
private static bool IsInExtraction(Component item,Component room){ int mask=LayerMask.GetMask("RoomVolume"); var overlaps=Physics.OverlapSphere(item.transform.position,0.05f,mask,QueryTriggerInteraction.Collide); foreach(Collider overlap in overlaps){Component detector=overlap.GetComponentInParent(_roomVolume);if(detector!=null&&((_isExtractionRoom.GetValue(detector) is bool value)&&value)&&(room==null||detector==room)){return true;}} return false; }
private static void Remove(Component item){MultiplayerSession.RemoveMaterial(item);}
/// <summary>
/// Runs after ResetProgress and on new saves. _rack and _ready are left as they are.
/// </summary>
private static void Clear(){Materials.Clear();Weapons.Clear();ShopStock.Clear();_slots=0;}
/// <summary>
/// Hook names must match the private static method names above.
/// </summary>
private static HarmonyMethod Hook(string name){return new HarmonyMethod(typeof(RunUpgradeInventory),name);}
private static FieldInfo Field(Type type,string name,Type fieldType){FieldInfo field=AccessTools.Field(type,name);if(field==null||field.FieldType!=fieldType){throw new InvalidOperationException("Unexpected run inventory field: "+name+".");}return field;}
private static MethodInfo Method(Type type,string name,Type returnType,params Type[] parameters){MethodInfo method=AccessTools.Method(type,name,parameters);if(method==null||method.ReturnType!=returnType){throw new InvalidOperationException("Unexpected run inventory method: "+name+".");}return method;}
/// <summary>
/// Save hooks are installed in their own try, so failing here leaves the run hooks working.
/// </summary>
private static void InstallSaveHooks(Harmony harmony){ try{Type stats=AccessTools.TypeByName("StatsManager");_saveName=Field(stats,"saveFileCurrent",typeof(string));_saveLevel=Method(stats,"GetRunStatSaveLevel",typeof(int));harmony.Patch(Method(stats,"SaveGame",typeof(void),typeof(string)),postfix:Hook("SaveInventory"));harmony.Patch(Method(stats,"LoadGame",typeof(void),typeof(string),typeof(List<string>)),postfix:Hook("LoadInventory"));harmony.Patch(Method(stats,"SaveFileCreate",typeof(void),typeof(string),typeof(bool)),postfix:Hook("StartNewSave"));_log.LogInfo("Run upgrade inventory save hooks installed."); }catch(Exception exception){_log.LogWarning("Run upgrade inventory save hooks unavailable: "+exception.Message);} }
/// <summary>
/// Clears the store in singleplayer or on the master client when a new save file is created.
/// </summary>
private static void StartNewSave(){ if(!_multiplayer()||PhotonNetwork.IsMasterClient){Clear();} }
/// <summary>
/// Only singleplayer or the master client writes. Materials with a zero count are left out, and
/// weapons keep each slot's type and level. The file is written to a .tmp first and then replaces
/// or becomes the real file, so a failed write leaves the previous file in place.
/// </summary>
private static void SaveInventory(object __instance,string __0){ if(string.IsNullOrEmpty(__0)||(_multiplayer()&&!PhotonNetwork.IsMasterClient)){return;} try{int level=(int)_saveLevel.Invoke(__instance,null);string path=InventoryPath(__0);Directory.CreateDirectory(Path.GetDirectoryName(path));var document=new XElement("upgradeInventory",new XAttribute("version",1),new XAttribute("saveLevel",level),new XAttribute("slotCubes",_slots));foreach(var material in Materials){if(material.Value>0){document.Add(new XElement("material",new XAttribute("type",material.Key),new XAttribute("count",material.Value)));}}foreach(var weapon in Weapons){var element=new XElement("weapon",new XAttribute("id",weapon.Key));for(int i=0;i<weapon.Value.SlotCount;i++){UpgradeSlot slot=weapon.Value.GetSlot(i);element.Add(new XElement("slot",new XAttribute("type",slot.Type),new XAttribute("level",slot.Level)));}document.Add(element);}string temporary=path+".tmp";document.Save(temporary);if(File.Exists(path)){File.Replace(temporary,path,null);}else{File.Move(temporary,path);}_log.LogInfo("Run upgrade inventory saved at checkpoint "+level+": "+CountMaterials()+" spheres, "+_slots+" slot cubes, "+Weapons.Count+" weapons.");}catch(Exception exception){_log.LogWarning("Run upgrade inventory save failed: "+exception.Message);} }
/// <summary>
/// Acts only on the master client or in singleplayer, and only when the loaded name matches the
/// save's current file. The store is cleared first, so a missing file, a mismatched version or
/// checkpoint level, or a parse error leaves it empty. Zero counts, unknown types, levels of 0 or
/// below and weapons without slots are skipped, and a negative cube count becomes 0.
/// </summary>
private static void LoadInventory(object __instance,string __0){ if(string.IsNullOrEmpty(__0)||(_multiplayer()&&!PhotonNetwork.IsMasterClient||(string)_saveName.GetValue(__instance)!=__0)){return;} Clear();try{int level=(int)_saveLevel.Invoke(__instance,null);string path=InventoryPath(__0);if(!File.Exists(path)){return;}var document=XElement.Load(path);if((int?)document.Attribute("version")!=1||(int?)document.Attribute("saveLevel")!=level){_log.LogWarning("Run upgrade inventory does not match this save checkpoint.");return;}int loadedCubes=(int?)document.Attribute("slotCubes")??0;var materials=new Dictionary<UpgradeType,int>();var weapons=new Dictionary<string,WeaponUpgradeState>(StringComparer.Ordinal);foreach(var element in document.Elements("material")){int count=(int?)element.Attribute("count")??0;if(count>0&&TryReadType(element,out UpgradeType type)){materials[type]=count;}}foreach(var element in document.Elements("weapon")){string id=(string)element.Attribute("id");if(string.IsNullOrEmpty(id)){continue;}WeaponUpgradeState state=new WeaponUpgradeState();foreach(var slotElement in element.Elements("slot")){int slotLevel=(int?)slotElement.Attribute("level")??0;if(slotLevel>0&&TryReadType(slotElement,out UpgradeType type)){state.AddSlot(type,slotLevel);}}if(state.SlotCount>0){weapons[id]=state;}}_slots=Math.Max(0,loadedCubes);foreach(var material in materials){Materials.Add(material.Key,material.Value);}foreach(var weapon in weapons){Weapons.Add(weapon.Key,weapon.Value);}_log.LogInfo("Run upgrade inventory loaded at checkpoint "+level+": "+CountMaterials()+" spheres, "+_slots+" slot cubes, "+Weapons.Count+" weapons.");}catch(Exception exception){_log.LogWarning("Run upgrade inventory load failed: "+exception.Message);} }
/// <summary>
/// Enum.TryParse also accepts numeric text, so IsDefined rejects numbers that name no UpgradeType
/// member.
/// </summary>
private static bool TryReadType(XElement element,out UpgradeType type){return Enum.TryParse((string)element.Attribute("type"),out type)&&Enum.IsDefined(typeof(UpgradeType),type);}
/// <summary>
/// Sums as a long so large counts cannot overflow.
/// </summary>
private static long CountMaterials(){long total=0L;foreach(int amount in Materials.Values){total+=amount;}return total;}
/// <summary>
/// Builds the file name from the SHA-256 of the UTF-8 save name, as uppercase hex without dashes.
/// Any characters in the save name therefore give a valid file name under the config folder.
/// </summary>
private static string InventoryPath(string saveName){using(SHA256 sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(saveName))).Replace("-","");return Path.Combine(Paths.ConfigPath,"WeaponUpgradeStation",hash+".xml");}} }
}
