/*
 * Fits swappable parts onto a character's skeleton by slot name and paints the body and parts with
 * palette textures. SetPart copies a prefab, finds its first bone-named node, and Graft walks down
 * from there. Bones the body already has are reused, missing bones are created and registered with
 * the rig, and other children are moved under body bones before the copy is destroyed. Each slot's
 * Hung records the nodes, bones, cloned materials and acquired textures it added, so Free can undo
 * them when the slot is refilled or the component is destroyed. Attach must run first, since
 * grafting and bone lookups go through the rig it sets; a slot may instead point at a bone already
 * on the body through AdoptOwn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
 
namespace IxdeZa.Bootstrap
{
    [DisallowMultipleComponent]
    public sealed class IxdeZaCharacterParts : MonoBehaviour
    {
        /// <summary>
        /// A part bone named here that the body also has passes only the part scale to its
        /// children, instead of an offset from the body's rest pose; matching is case-sensitive.
        /// </summary>
        static readonly HashSet<string> Core = new HashSet<string>(StringComparer.Ordinal)
        {
            "root", "allbody", "upbody", "upperbody", "chest", "arm", "rightarm", "rightforearm", "righthand",
            "rightgrip", "leftarm", "leftforearm", "lefthand", "leftgrip", "allhead", "head", "face", "eyes",
            "righteye", "lefteye", "righteyelid", "lefteyelid", "mouth", "hair", "backstow", "downbody",
            "hipstow", "leg", "rightleg", "rightlowerleg", "rightfoot", "leftleg", "leftlowerleg", "leftfoot",
        };
 
        static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
 
        /// <summary>
        /// What one slot, or the body, added and must give back: grafted nodes, bones registered on
        /// the rig, cloned materials and textures acquired from a palette index; Shown is the flag
        /// Show toggles.
        /// </summary>
        sealed class Hung
        {
            public readonly List<GameObject> Nodes = new List<GameObject>();
            public readonly List<(string Bone, Transform Node)> Bones = new List<(string, Transform)>();
            public readonly List<Material> Materials = new List<Material>();
            public readonly List<Texture2D> Textures = new List<Texture2D>();
            public bool Shown = true;
        }
 
        /// <summary>
        /// A slot lives in at most one of these two maps, because SetPart and AdoptOwn clear it
        /// from both before filling it.
        /// </summary>
        readonly Dictionary<string, Hung> _slots = new Dictionary<string, Hung>(StringComparer.Ordinal);
        readonly Dictionary<string, (GameObject Node, bool Shown)> _own = new Dictionary<string, (GameObject, bool)>(StringComparer.Ordinal);
        /// <summary>
        /// Null until the first PaintBody; later calls only repaint its materials.
        /// </summary>
        Hung _body;
        IxdeZaCharacterRig _rig;
 
        public IxdeZaCharacterRig Rig { get { return _rig; } }
 
        public event Action Changed;
 
        /// <summary>
        /// Reuses an existing component, and sets the rig again on every call.
        /// </summary>
        public static IxdeZaCharacterParts Attach(GameObject character)
        {
            var parts = character.GetComponent<IxdeZaCharacterParts>();
            if (parts == null) { parts = character.AddComponent<IxdeZaCharacterParts>(); }
            parts._rig = IxdeZaCharacterRig.Attach(character);
            return parts;
        }
 
        public void PaintBody(TextAsset palette, IReadOnlyDictionary<string, Color32[]> ramps)
        {
            var index = IxdeZaPaletteIndex.Of(palette);
            // No palette index means nothing is painted and no event is raised.
            if (index == null) { return; }
 
            if (_body != null)
            {
                // The new texture is acquired before the old ones are released, and it then
                // becomes the only one held. This path returns before Changed, so a repaint raises
                // no event.
                Texture2D texture = index.Acquire(ramps);
                foreach (Material material in _body.Materials)
                {
                    if (material != null)
                    {
                        if (material.HasProperty(BaseMap)) { material.SetTexture(BaseMap, texture); }
                        else { material.mainTexture = texture; }
                    }
                }
                foreach (Texture2D released in _body.Textures) { IxdeZaPaletteIndex.Release(released); }
                _body.Textures.Clear();
                _body.Textures.Add(texture);
                return;
            }
 
            _body = new Hung();
            var renderers = new List<Renderer>();
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers inside grafted parts are left to their slot, so the body does not
                // clone their materials.
                if (IsHung(renderer.transform)) { continue; }
                renderers.Add(renderer);
            }
            Paint(_body, renderers, index, ramps);
            if (Changed != null) { Changed(); }
        }
 
        /// <summary>
        /// True when node is, or sits below, any node a slot grafted; IsChildOf counts the node
        /// itself.
        /// </summary>
        bool IsHung(Transform node)
        {
            foreach (Hung hung in _slots.Values)
            {
                foreach (GameObject gift in hung.Nodes)
                {
                    if (gift != null && node.IsChildOf(gift.transform)) { return true; }
                }
            }
            return false;
        }
 
        /// <summary>
        /// Empties the slot of either kind first, so a null prefab just clears it. The Hung is in
        /// _slots before grafting, so if grafting throws, whatever was grafted so far stays
        /// recorded for the next clear.
        /// </summary>
        public void SetPart(string slot, GameObject prefab, TextAsset palette, IReadOnlyDictionary<string, Color32[]> ramps, float scale = 1f)
        {
            if (string.IsNullOrEmpty(slot)) { throw new ArgumentException("A part goes in a named slot.", "slot"); }
 
            Hung old;
            if (_slots.TryGetValue(slot, out old))
            {
                Free(old, true);
                _slots.Remove(slot);
            }
            _own.Remove(slot);
            if (prefab == null) { return; }
            var hung = new Hung();
            _slots.Add(slot, hung);
 
            // Grafting works on a copy, so the prefab is untouched. Children moved under body
            // bones survive when the copy is destroyed, which is deferred in play mode and
            // immediate in the editor.
            var copy = Instantiate(prefab);
            try
            {
                Transform head = null;
                // The first bone-named node in hierarchy order is taken as the head of the part's
                // skeleton.
                foreach (Transform node in copy.GetComponentsInChildren<Transform>(true))
                {
                    if (IxdeZaCharacterRig.BoneName(node.name) == null) { continue; }
                    head = node;
                    break;
                }
                if (head == null) { throw new InvalidOperationException("Part " + prefab.name + " has no skeleton."); }
 
                // The head must name a bone the body has, and grafting starts under that bone's
                // parent with no extra offset.
                Transform borrowed = _rig.Bone(IxdeZaCharacterRig.BoneName(head.name));
                if (borrowed == null) { throw new InvalidOperationException("Part " + prefab.name + " is built on another rig."); }
                Graft(hung, head, borrowed.parent, Matrix4x4.identity, scale);
            }
            finally { if (Application.isPlaying) { Destroy(copy); } else { DestroyImmediate(copy); } }
 
            // Renderers are found under every recorded node, so only the part's own meshes get its
            // palette.
            var renderers = new List<Renderer>();
            foreach (GameObject node in hung.Nodes) { renderers.AddRange(node.GetComponentsInChildren<Renderer>(true)); }
            IxdeZaPaletteIndex index = IxdeZaPaletteIndex.Of(palette);
            if (index != null) { Paint(hung, renderers, index, ramps); }
            if (Changed != null) { Changed(); }
        }
 
        /// <summary>
        /// Points the slot at a bone already on the body and shows it. With no rig or no such bone
        /// it returns false and leaves the slot empty.
        /// </summary>
        public bool AdoptOwn(string slot, string bone)
        {
            if (string.IsNullOrEmpty(slot)) { throw new ArgumentException("A part goes in a named slot.", "slot"); }
 
            Hung old;
            if (_slots.TryGetValue(slot, out old))
            {
                Free(old, true);
                _slots.Remove(slot);
            }
            _own.Remove(slot);
            Transform found = _rig != null ? _rig.Bone(bone) : null;
            if (found == null) { return false; }
            found.gameObject.SetActive(true);
            _own[slot] = (found.gameObject, true);
            return true;
        }
 
        /// <summary>
        /// Hides a body bone without recording any slot state, so Show and IsShown do not see the
        /// change.
        /// </summary>
        public bool HideOwn(string bone)
        {
            Transform found = _rig != null ? _rig.Bone(bone) : null;
            if (found == null) { return false; }
            found.gameObject.SetActive(false);
            return true;
        }
 
        /// <summary>
        /// Slots from AdoptOwn take precedence; an unknown slot or an unchanged flag does nothing.
        /// </summary>
        public void Show(string slot, bool shown)
        {
            (GameObject Node, bool Shown) own;
            if (_own.TryGetValue(slot, out own))
            {
                if (own.Shown == shown) { return; }
                _own[slot] = (own.Node, shown);
                if (own.Node != null) { own.Node.SetActive(shown); }
                return;
            }
            Hung hung;
            if (!_slots.TryGetValue(slot, out hung) || hung.Shown == shown) { return; }
            hung.Shown = shown;
            foreach (GameObject node in hung.Nodes) { if (node != null) { node.SetActive(shown); } }
        }
 
        public bool Has(string slot) { return _slots.ContainsKey(slot) || _own.ContainsKey(slot); }
 
        public bool IsShown(string slot)
        {
            (GameObject Node, bool Shown) own;
            if (_own.TryGetValue(slot, out own)) { return own.Shown; }
            Hung hung;
            return _slots.TryGetValue(slot, out hung) && hung.Shown;
        }
 
        static Matrix4x4 Local(Transform node)
        {
            return Matrix4x4.TRS(node.localPosition, node.localRotation, node.localScale);
        }
 
        /// <summary>
        /// Position comes from the matrix's last column, and rotation and scale are extracted from
        /// it.
        /// </summary>
        static void Place(Transform node, Matrix4x4 local)
        {
            node.localPosition = local.GetColumn(3);
            node.localRotation = local.rotation;
            node.localScale = local.lossyScale;
        }
 
        // From the head down, every bone still on the body's answering, the
        // rest hanging under the one its parent became.
        void Graft(Hung hung, Transform partBone, Transform bodyParent, Matrix4x4 toBody, float scale)
        {
            string name = IxdeZaCharacterRig.BoneName(partBone.name);
            Transform mine = _rig.Bone(name);
            Matrix4x4 drive;
            // A core bone the body has: the part's own pose of it is dropped, and its children
            // follow the body bone directly, only scaled.
            if (mine != null && Core.Contains(name))
            {
                drive = Matrix4x4.Scale(Vector3.one * scale);
            }
            else if (mine != null)
            {
                // Another bone the body has: children keep the part's pose relative to the body's
                // rest pose. A part bone posed exactly at rest, with identity toBody, gives
                // identity.
                drive = _rig.RestLocal(name).inverse * toBody * Local(partBone);
            }
            else
            {
                // A bone the body lacks: a new node takes the part bone's placement under the body
                // parent and is registered with the rig and recorded for Free. It passes identity
                // on, since its children already sit in its frame.
                var gift = new GameObject(partBone.name);
                gift.transform.SetParent(bodyParent, false);
                Place(gift.transform, toBody * Local(partBone));
                hung.Nodes.Add(gift);
                hung.Bones.Add((name, gift.transform));
                _rig.AddBone(name, gift.transform);
                mine = gift.transform;
                drive = Matrix4x4.identity;
            }
 
            // The walk of the list may reparent inside it, a copy taken first.
            var children = new List<Transform>();
            foreach (Transform child in partBone) { children.Add(child); }
            foreach (Transform child in children)
            {
                // Bone-named children recurse with this node as their body parent, carrying the
                // current drive.
                if (IxdeZaCharacterRig.BoneName(child.name) != null)
                {
                    Graft(hung, child, mine, drive, scale);
                    continue;
                }
                // The placement is computed before reparenting, because SetParent with false keeps
                // the old local values, which Place then replaces. Recording the child lets Show
                // toggle it and Free destroy it.
                Matrix4x4 held = drive * Local(child);
                child.SetParent(mine, false);
                Place(child, held);
                hung.Nodes.Add(child.gameObject);
            }
        }
 
        static void Paint(Hung hung, List<Renderer> renderers, IxdeZaPaletteIndex index, IReadOnlyDictionary<string, Color32[]> ramps)
        {
            // Without renderers no texture is acquired.
            if (renderers.Count == 0) { return; }
            Texture2D texture = index.Acquire(ramps);
            hung.Textures.Add(texture);
            // One clone per distinct shared material, so renderers that shared a material share
            // its painted clone; the clones are recorded so Free destroys them.
            var shops = new Dictionary<Material, Material>();
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) { continue; }
                    Material paintable;
                    if (!shops.TryGetValue(materials[i], out paintable))
                    {
                        paintable = new Material(materials[i]);
                        if (paintable.HasProperty(BaseMap)) { paintable.SetTexture(BaseMap, texture); }
                        else { paintable.mainTexture = texture; }
                        shops.Add(materials[i], paintable);
                        hung.Materials.Add(paintable);
                    }
                    materials[i] = paintable;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }
 
        void Free(Hung hung, bool nodes)
        {
            // Each added bone is handed back to the rig together with the node it was registered
            // as.
            foreach ((string bone, Transform node) in hung.Bones) { _rig.RemoveBone(bone, node); }
            // OnDestroy passes false, which leaves nodes in place while materials and textures are
            // still freed.
            if (nodes)
            {
                foreach (GameObject node in hung.Nodes)
                {
                    if (node == null) { continue; }
                    if (Application.isPlaying) { Destroy(node); }
                    else { DestroyImmediate(node); }
                }
            }
            foreach (Material material in hung.Materials)
            {
                if (material == null) { continue; }
                if (Application.isPlaying) { Destroy(material); }
                else { DestroyImmediate(material); }
            }
            foreach (Texture2D texture in hung.Textures) { IxdeZaPaletteIndex.Release(texture); }
            // Emptying the lists means a second Free of the same Hung releases nothing again.
            hung.Nodes.Clear();
            hung.Bones.Clear();
            hung.Materials.Clear();
            hung.Textures.Clear();
        }
 
        void OnDestroy()
        {
            // Without a rig from Attach nothing is freed, the body's materials included.
            if (_rig == null) { return; }
            foreach (Hung hung in _slots.Values) { Free(hung, false); }
            _slots.Clear();
            if (_body != null) { Free(_body, false); }
            _body = null;
        }
    }
}
