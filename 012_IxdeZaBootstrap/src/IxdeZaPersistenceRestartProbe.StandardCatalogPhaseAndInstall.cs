/*
 * Runs one restart phase of a persistence probe against a Standard-mode world. It pages through
 * the whole item catalog UI, then checks that Creative grant, remove and clear requests are
 * refused by both the panel and the root API without changing stock, revision or save generation.
 * The report carries recorded state from one process run into the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.Network;
using IxdeZa.UI;
namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaPersistenceRestartProbe : MonoBehaviour
    {
        /// <summary>
        /// The yields give the UI a frame to refresh. The prepare phase fills the report that later
        /// restore phases compare against.
        /// </summary>
        private static IEnumerator RunStandardCatalogPhase(IxdeZaOfflineCompositionRoot root,ProbeReport report,string phase)
        {RequireCatalog(root.IsReady&&root.GameplayMode==WorldGameplayMode.Standard,"Standard denial requires a ready Standard world.");
            // The session is read through reflection, and its Actor must equal the root's actor so
            // the admitted identity matches the loaded world.
            var session=GetPrivateField<OfflineWorldReadySession>(root,"_identitySession");
            RequireCatalog(session!=null&&session.IsAdmitted&&session.Mode==WorldGameplayMode.Standard&&session.Actor==root.ActorEntityId,"Standard owner/session is not admitted.");
            // Disabling the controller keeps player input from touching the inventory during the
            // checks. The panel is looked up only after the next frame.
            root.Controller.enabled=false;var hud=FindAnyObjectByType<IxdeZaGameplayHud>();RequireCatalog(hud!=null,"Standard HUD is absent.");hud.TogglePanel(IxdeZaGameplayPanel.ItemPicker);
            yield return null;var panel=hud.GetComponentInChildren<IxdeZaItemCatalogPanel>();RequireCatalog(panel!=null&&!panel.CreativeActionsEnabled,"Standard catalog enables Creative actions.");
            // An empty search with the All filter exposes the whole catalog. Pages is a ceiling
            // over 18 items per page, so 40 items give (40+17)/18 = 3 pages.
            panel.Search("");panel.SetFilter(IxdeZaItemCatalogFilter.All);var rows=new List<CatalogProbeRow>();int total=panel.CurrentPage.TotalCount,pages=(total+18-1)/18;
            for(int page=0;page<pages;page++){RequireCatalog(panel.CurrentPage.PageIndex==page&&panel.CurrentPage.MatchingCount==total,"Standard catalog page/count changed.");
                // Icon slots are indexed by row on the current page, so an item counts as having
                // an icon only if that slot holds a texture.
                var icons=GetPrivateField<RawImage[]>(panel,"_icons");for(int row=0;row<panel.CurrentPage.Items.Count;row++){var item=panel.CurrentPage.Items[row];rows.Add(new CatalogProbeRow{key=item.ItemKey.Value,name=item.DisplayText,maximumStack=item.MaximumStack,placeable=item.IsPlaceable,iconPresent=icons[row]!=null&&icons[row].texture!=null});}
                panel.ChangePage(1);yield return null;
            }
            RequireCatalog(rows.Count>0,"Standard UI omits active items.");RequireCatalogMatchesVisibleRegistry(root,rows,"Standard UI omits active items.");
            if(phase=="prepare"){RequireCatalog(!root.HasRestoredSave,"Standard prepare requires a new world.");report.actorId=root.ActorEntityId.Value;report.packId=root.ActivePackId.Value;report.packSetHash=root.ActivePackSetHash.ToString();report.fixture=true;report.catalogItems=rows;}
            else{RequireCatalog(report.catalogItems.Count==rows.Count&&report.catalogItems.Zip(rows,(old,current)=>old.key==current.key&&old.maximumStack==current.maximumStack&&old.placeable==current.placeable).All(equal=>equal),"Standard catalog changed on reopen.");
                // On reopen, key, stack limit and placeability must match in the same order.
                // Display names and icons are not compared.
                RequireCatalog(root.HasRestoredSave&&root.SaveGeneration==report.generation&&root.Inventory.Revision==report.inventoryRevision&&root.Inventory.SelectedHotbarSlot==report.selectedHotbarSlot&&CreativeInventoryIdentity(root)==report.creativeInventory,"Standard cold stock/revision changed.");report.catalogRestoreChecks++;}
            string stock=CreativeInventoryIdentity(root);uint revision=root.Inventory.Revision;ulong generation=root.SaveGeneration;
            foreach(var row in rows){SelectCatalogKey(panel,row.key);panel.GrantSelectedOne();panel.GrantSelectedStack();var key=IxdeZa.Core.Content.ContentKey.Parse(row.key);
                // The checked cast throws instead of wrapping if a stack limit exceeds the ushort
                // range.
                RequireCatalog(root.GrantCreativeItem(key,1)==IxdeZaPlayerUiSubmissionStatus.FeatureAbsent&&root.GrantCreativeItem(key,checked((ushort)row.maximumStack))==IxdeZaPlayerUiSubmissionStatus.FeatureAbsent,"Standard direct grant bypassed the mode gate: "+row.key);
                RequireCatalog(root.RemoveCreativeItems(0,1)==IxdeZaPlayerUiSubmissionStatus.FeatureAbsent,"Standard removal bypassed the mode gate.");
                RequireCatalog(root.IsReady&&session.IsAdmitted&&root.Inventory.Revision==revision&&root.SaveGeneration==generation&&CreativeInventoryIdentity(root)==stock,"Denied UI/API request changed Standard stock or admission.");report.catalogDeniedGrants+=2;report.catalogDeniedRemovals++;yield return null;}
            // Two requests in a row would arm and then confirm a clear if the panel allowed it, so
            // the confirmation must still be disarmed afterwards.
            panel.RequestClearInventory();panel.RequestClearInventory();
            RequireCatalog(!panel.ClearConfirmationArmed&&root.ClearCreativeInventory()==IxdeZaPlayerUiSubmissionStatus.FeatureAbsent&&root.Inventory.Revision==revision&&root.SaveGeneration==generation&&CreativeInventoryIdentity(root)==stock,"Standard clear changed stock or armed confirmation.");report.catalogDeniedClears++;
            // Every phase except restore-recovered saves explicitly and stores generation,
            // revision, hotbar slot and stock for the next run.
            if(phase=="restore-recovered")report.complete=true;else{RequireCatalog(phase=="prepare"||phase=="restore-empty"||phase=="restore-placed","Unsupported Standard catalog phase.");RequireCatalog(root.SaveNow(),"Standard explicit save failed: "+root.StatusMessage);report.generation=root.SaveGeneration;report.inventoryRevision=root.Inventory.Revision;report.selectedHotbarSlot=root.Inventory.SelectedHotbarSlot;report.creativeInventory=stock;}}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] private static void Install()
        {
            // Without a phase argument on the command line, no probe object is created and the
            // game runs normally.
            if (string.IsNullOrEmpty(GetArgument(PhaseArgumentPrefix))) return;
            var probe = new GameObject("IxdeZa Persistence Restart Probe");
            DontDestroyOnLoad(probe);
            probe.AddComponent<IxdeZaPersistenceRestartProbe>();
        }
    }
}
