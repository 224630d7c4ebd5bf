/*
 * Draws an in-world preview and an on-screen status panel for placing the selected voxel template.
 * Each frame, Update asks the bound composition root for the selected template and its anchor. The
 * preview is rebuilt right away when the anchor, definition or rotation changes, and otherwise at
 * most every quarter second. On each rebuild it plans the placement, passes the filled cell
 * centres to Show in green or red, and composes a status message. OnGUI draws that message in a
 * scrollable box and stores the overflow height, which HandleOverlayScrollInput uses on later
 * frames for PageUp/PageDown. Hide clears the cached anchor and throttle so the next usable frame
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using IxdeZa.Core.Kernel;
using IxdeZa.Core.World;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaTemplatePreview : MonoBehaviour
    {
        /// <summary>
        /// One segment of a preview outline, kept with the face normal and cell key it came from,
        /// so AddEdge can group segments shared by neighbouring cells.
        /// </summary>
        private sealed class PreviewEdge
        {
            internal readonly Vector3 A;
            internal readonly Vector3 B;
            internal readonly Vector3Int Normal;
            internal readonly Vector3Int Cell;
            internal PreviewEdge(Vector3 a,Vector3 b,Vector3Int normal,Vector3Int cell)
            { A=a; B=b; Normal=normal; Cell=cell; }
        }

        /// <summary>
        /// Nothing is shown until Bind sets this, because Update hides while it is null.
        /// </summary>
        private IxdeZaOfflineCompositionRoot _root;
        private GameObject _view;
        private Mesh _mesh;
        private Material _material;
        /// <summary>
        /// Realtime deadline for the next rebuild; zero makes the next frame rebuild.
        /// </summary>
        private double _next;
        private bool _hasAnchor;
        private VoxelAddress _anchor;
        private VoxelTemplateUseDefinition _definition;
        private int _turns;
        private string _message;
        private GUIStyle _overlayStyle;
        private Texture2D _overlayBackground;
        private Vector2 _overlayScroll;
        /// <summary>
        /// Set in OnGUI to how far the content overflows the box; zero turns paging off.
        /// </summary>
        private float _overlayMaxScroll;

        internal void Bind(IxdeZaOfflineCompositionRoot root){_root=root;}
        private void Update()
        {
            if(_root==null||!_root.TemplateInputAvailable||!_root.TryReadSelectedTemplate(out VoxelTemplateUseDefinition definition)){Hide();return;}
            // Clearing the deadline keeps the throttle from delaying the rotated preview.
            if(Keyboard.current?.rKey.wasPressedThisFrame==true){_root.RotateSelectedTemplate();_next=0;}
            HandleOverlayScrollInput();
            if(!_root.TryReadTemplateAnchor(definition,out VoxelAddress anchor)){Hide();_message="Công trình • R: xoay • Chuột phải: đặt\nNhắm vào mặt trên của nền trong tầm đặt.";return;}
            // Skips the frame when nothing changed and under 0.25 s have passed since the last
            // rebuild.
            if(_hasAnchor&&_anchor.Equals(anchor)&&ReferenceEquals(_definition,definition)&&_turns==_root.TemplateTurns&&Time.realtimeSinceStartupAsDouble<_next)return;
            bool definitionChanged=!_hasAnchor||!_anchor.Equals(anchor)||!ReferenceEquals(_definition,definition)||_turns!=_root.TemplateTurns;
            _hasAnchor=true;_anchor=anchor;_definition=definition;_turns=_root.TemplateTurns;
            // Scroll resets only on a real change, so the periodic refresh keeps the reader's
            // position.
            if(definitionChanged)
            {
                _overlayScroll=Vector2.zero;
                _overlayMaxScroll=0;
            }
            _next=Time.realtimeSinceStartupAsDouble+.25;
            // If planning throws, the preview is hidden and only a fallback message remains.
            VoxelTemplatePlanStatus status;VoxelTemplatePlan plan;try{status=_root.ReadTemplatePreview(definition,anchor,out plan);}catch(Exception){Hide();_message="Chưa xác minh được vị trí công trình.";return;}
            // Green needs both a Valid plan and enough materials for it.
            bool valid=status==VoxelTemplatePlanStatus.Valid&&_root.HasTemplateMaterials(definition,plan);
            List<Vector3> centers=new List<Vector3>();
            // With a plan, centres come from its non-empty writes; without one, from the footprint
            // rotated around the anchor.
            if(plan!=null){foreach(VoxelTemplateWrite write in plan.Writes)if(!write.State.Value.IsEmpty)centers.Add(Center(write.Address));}
            else foreach(Vector3 center in ExplicitCenters(definition.Footprint,anchor,_root.TemplateTurns))centers.Add(center);
            Show(centers,valid?new Color(.2f,1,.45f):new Color(1,.35f,.2f));string item=IxdeZaItemPalette.LoadDisplayName(_root.Content,definition.Item,true);
            string state=status==VoxelTemplatePlanStatus.Valid?valid?"Vị trí hợp lệ • xác nhận sẽ kiểm tra lại":"Thiếu vật liệu":"Vị trí chưa hợp lệ: cần nền và khoảng trống đã tải";
            string costs=FormatPlanCosts(plan);
            // The angle is turns times 90, so 3 turns shows 270°.
            _message=item+" • R: xoay • Chuột phải: đặt • "+(_root.TemplateTurns*90)+"°\n"+state+(definition.ConsumeBlueprint?" • Standard: dùng 1 bản thiết kế":"")+costs;
        }
        private string FormatPlanCosts(VoxelTemplatePlan plan)
        {
            // With no plan the message ends after the state line.
            if(plan==null)return"";
            // The builder starts with a newline so costs get their own line; the separator goes
            // before every entry except the first.
            System.Text.StringBuilder text=new System.Text.StringBuilder("\n");bool any=false;
            foreach(KeyValuePair<ContentHandle,int> cost in plan.Materials)
            {
                if(any)text.Append(" • ");
                any=true;
                text.Append(IxdeZaItemPalette.LoadDisplayName(_root.Content,_root.Content.GetDeclaration(cost.Key).Key,true));
                text.Append(" ×");text.Append(cost.Value);
            }
            return text.ToString();
        }
        /// <summary>
        /// Treats a chunk as 16 cells per side with LocalIndex = x + 16·z + 256·y. For example,
        /// index 273 in chunk (0,0,0) gives x=1, z=1, y=1, so the centre is (1.5,1.5,1.5).
        /// </summary>
        internal static Vector3 Center(VoxelAddress a){return new Vector3(a.Chunk.X*16+a.LocalIndex%16+.5f,a.Chunk.Y*16+a.LocalIndex/256+.5f,a.Chunk.Z*16+a.LocalIndex/16%16+.5f);}
        internal static IEnumerable<Vector3> ExplicitCenters(FrozenVoxelTemplateDefinition definition,VoxelAddress anchor,int turns)
        {
            Vector3 origin=Center(anchor);
            foreach(VoxelTemplateCell cell in definition.Cells)
            {
                if(cell.State.Value.IsEmpty)continue;
                int x=cell.X,z=cell.Z;
                // Each turn maps (x,z) to (z,−x): (1,0) becomes (0,−1) after one turn and (−1,0)
                // after two.
                for(int i=0;i<turns;i++){int old=z;z=-x;x=old;}
                yield return origin+new Vector3(x,cell.Y,z);
            }
        }

        private void HandleOverlayScrollInput()
        {
            // No paging while the message fits its box.
            if(_overlayMaxScroll<=0||Keyboard.current==null)return;
            // Each page moves 70% of the screen height, and never less than 40 pixels.
            float step=Mathf.Max(40,Screen.height*.7f);
            if(Keyboard.current.pageDownKey.wasPressedThisFrame)_overlayScroll.y=Mathf.Min(_overlayMaxScroll,_overlayScroll.y+step);
            else if(Keyboard.current.pageUpKey.wasPressedThisFrame)_overlayScroll.y=Mathf.Max(0,_overlayScroll.y-step);
        }
        private static Vector3Int CellKey(Vector3 center,Vector3 origin){return Vector3Int.RoundToInt(center-origin);}
        private static void AddEdge(Dictionary<string,List<PreviewEdge>> edges,Vector3 a,Vector3 b,Vector3Int normal,Vector3Int cell)
        {
            // Doubling snaps endpoints to a half-unit integer grid, and ordering the pair makes
            // a→b and b→a share a key. For example, a=(0.5,1,0) and b=(0,1,0) give ka=(1,2,0) and
            // kb=(0,2,0); b comes first, so the edge is stored as (b,a).
            Vector3Int ka=Vector3Int.RoundToInt(a*2),kb=Vector3Int.RoundToInt(b*2);
            bool swap=ka.x<kb.x||(ka.x==kb.x&&(ka.y<kb.y||(ka.y==kb.y&&ka.z<=kb.z)));Vector3Int first=swap?ka:kb,second=swap?kb:ka;
            string key=first.x+","+first.y+","+first.z+"|"+second.x+","+second.y+","+second.z;
            if(!edges.TryGetValue(key,out List<PreviewEdge> list))edges.Add(key,list=new List<PreviewEdge>());list.Add(new PreviewEdge(swap?a:b,swap?b:a,normal,cell));
        }
        private static string ActualEdgeKey(Vector3 a,Vector3 b)
        {
            // Uses the same ordering as AddEdge but at 0.01-unit resolution.
            Vector3Int ka=Vector3Int.RoundToInt(a*100),kb=Vector3Int.RoundToInt(b*100);
            bool swap=ka.x<kb.x||(ka.x==kb.x&&(ka.y<kb.y||(ka.y==kb.y&&ka.z<=kb.z)));Vector3Int first=swap?ka:kb,second=swap?kb:ka;
            return first.x+","+first.y+","+first.z+"|"+second.x+","+second.y+","+second.z;
        }
        /// <summary>
        /// A null message stops OnGUI from drawing, and clearing the anchor and deadline forces a
        /// rebuild.
        /// </summary>
        private void Hide(){if(_view!=null)_view.SetActive(false);_message=null;_next=0;_hasAnchor=false;_overlayScroll=Vector2.zero;_overlayMaxScroll=0;}
        private void OnDisable(){Hide();}
        /// <summary>
        /// Frees the view, mesh, material and texture this component creates.
        /// </summary>
        private void OnDestroy(){if(_view!=null)Destroy(_view);if(_mesh!=null)Destroy(_mesh);if(_material!=null)Destroy(_material);if(_overlayBackground!=null)Destroy(_overlayBackground);}
        private void OnGUI()
        {
            if(string.IsNullOrEmpty(_message))return;
            // The style and its one-pixel background are built once, here inside OnGUI, because
            // they copy GUI.skin.box.
            if(_overlayStyle==null)
            {
                _overlayBackground=new Texture2D(1,1,TextureFormat.RGBA32,false){name="Template preview panel background",hideFlags=HideFlags.HideAndDontSave};
                _overlayBackground.SetPixel(0,0,new Color(.035f,.045f,.06f,.97f));
                _overlayBackground.Apply();
                _overlayStyle=new GUIStyle(GUI.skin.box){wordWrap=true,alignment=TextAnchor.UpperLeft,fontSize=15,padding=new RectOffset(12,12,10,10)};
                _overlayStyle.normal.background=_overlayBackground;
                _overlayStyle.normal.textColor=Color.white;
            }
            // Width is Screen.width−24, clamped to 160–620, then capped at Screen.width−8. So 1920
            // gives 620, 300 gives 276 and 100 gives 92.
            float width=Mathf.Max(1,Mathf.Min(Mathf.Clamp(Screen.width-24,160,620),Screen.width-8)),height=Mathf.Max(1,Screen.height-16);
            // The scroll hint is prefixed only when the plain message is taller than the screen
            // allows.
            string displayMessage=_overlayStyle.CalcHeight(new GUIContent(_message),width)>height?"PageUp / PageDown: cuộn\n"+_message:_message;
            float intrinsicHeight=_overlayStyle.CalcHeight(new GUIContent(displayMessage),width);
            float boxHeight=Mathf.Max(1,Mathf.Min(intrinsicHeight,Screen.height-16));
            // The overflow is stored here for HandleOverlayScrollInput on later frames.
            _overlayMaxScroll=Mathf.Max(0,intrinsicHeight-boxHeight);
            _overlayScroll.y=Mathf.Clamp(_overlayScroll.y,0,_overlayMaxScroll);
            // Centres the box horizontally about 100 pixels above the bottom, clamped to stay at
            // least 4 pixels inside the screen.
            float x=Mathf.Clamp((Screen.width-width)*.5f,4,Mathf.Max(4,Screen.width-width-4)),y=Mathf.Clamp(Screen.height-boxHeight-100,4,Mathf.Max(4,Screen.height-boxHeight-4));
            // GUI.color is restored in finally, so a failure while drawing cannot tint later GUI.
            Color old=GUI.color;
            try
            {
                GUI.color=Color.white;
                Rect viewport=new Rect(x,y,width,boxHeight);
                _overlayScroll=GUI.BeginScrollView(viewport,_overlayScroll,new Rect(0,0,width,Mathf.Max(boxHeight,intrinsicHeight)),false,false);
                GUI.Box(new Rect(0,0,width,Mathf.Max(boxHeight,intrinsicHeight)),displayMessage,_overlayStyle);
                GUI.EndScrollView();
            }
            finally{GUI.color=old;}
        }
    }
}
