/*
 * Installs, only when a report path argument is given, a persistent observer that records how the
 * offline composition root behaves under real keyboard input and writes that record as indented
 * JSON to the given path. Start checks that both paths are absolute, waits for the root to exist,
 * requires it not yet ready, and hands it the catalog path. Each LateUpdate then copies readiness,
 * key-press counts, controller state and positions into one shared report. Writes to disk are
 * throttled to one every 0.25 s of real time, with an immediate write on the first ready frame, on
 * any failure and at quit.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using IxdeZa.Core.Simulation;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    /// <summary>
    /// A higher execution order runs these callbacks after components with lower order in the same
    /// frame, so LateUpdate reads state those components have already updated.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class IxdeZaOwnerInputObserver : MonoBehaviour
    {
        /// <summary>
        /// One row is appended each time the root's save generation changes; the position is taken
        /// from the ability authority's actor snapshot, not from the transform.
        /// </summary>
        [Serializable] public sealed class GenerationRow { public ulong generation; public double x, y, z; }
        /// <summary>
        /// Taken once on the first ready frame; its counts and positions are copies, so later
        /// increments on the report don't change it.
        /// </summary>
        [Serializable] public sealed class ReadyObservation
        { public string observedUtc, pack, mode, actor; public ulong generation; public bool restored, focused, flying, controllerEnabled, collisions;
          public int f, w, s, space, ctrl, e, f5; public Vector3 current, published; }
        /// <summary>
        /// Serialized whole by JsonUtility, which writes the public fields of this Serializable
        /// type and the nested rows and snapshot.
        /// </summary>
        [Serializable] public sealed class Report
        { public int processId; public int f, w, s, space, ctrl, e, f5; public bool ready, focused, restored, flying, controllerEnabled, collisions;
          public string pack, mode, actor, status, failure, keyboard;
          public ulong generation; public Vector3 current, published;
          public bool hasFirstReady; public ReadyObservation firstReady;
          public List<GenerationRow> generations = new List<GenerationRow>(); }
        private readonly Report _report = new Report();
        /// <summary>
        /// _nextWrite is a realtimeSinceStartup threshold; it starts at 0, so the first eligible
        /// LateUpdate writes at once.
        /// </summary>
        private IxdeZaOfflineCompositionRoot _root; private string _path; private float _nextWrite;
        /// <summary>
        /// Returns the text after the first argument that starts with key, or null when none does;
        /// for example "--ixdeza-owner-input-report=C:\r.json" yields "C:\r.json".
        /// </summary>
        private static string Arg(string key){var a=Environment.GetCommandLineArgs();for(int i=0;i<a.Length;i++)if(a[i].StartsWith(key,StringComparison.Ordinal))return a[i].Substring(key.Length);return null;}
        /// <summary>
        /// Runs after the first scene loads; DontDestroyOnLoad keeps the observer alive across
        /// later scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install(){if(string.IsNullOrEmpty(Arg("--ixdeza-owner-input-report=")))return;
            var go=new GameObject("Owner OS input observer");DontDestroyOnLoad(go);go.AddComponent<IxdeZaOwnerInputObserver>();}
        private System.Collections.IEnumerator Start()
        {
            _path=Arg("--ixdeza-owner-input-report=");string catalog=Arg("--ixdeza-owner-input-catalog=");
            if(!Path.IsPathRooted(_path)||!Path.IsPathRooted(catalog))
                throw new InvalidOperationException("Absolute isolated report/catalog paths required.");
            _report.processId=Process.GetCurrentProcess().Id;
            while((_root=FindAnyObjectByType<IxdeZaOfflineCompositionRoot>())==null)yield return null;
            // The catalog must be set before the root becomes ready, so a root that is already
            // ready is rejected.
            if(_root.IsReady) throw new InvalidOperationException("Observer requires normal interactive launch shell.");
            _root.ConfigureInteractiveWorldCatalogForTests(catalog);
        }
        private void LateUpdate()
        {
            if(_root==null||_path==null)return;
            try{
                // These three fields are refreshed every frame, before the root is ready as well
                // as after.
                _report.ready=_root.IsReady;_report.focused=Application.isFocused;_report.status=_root.StatusMessage;
                if(_root.IsReady&&_root.Controller!=null){
                    var k=UnityEngine.InputSystem.Keyboard.current;
                    // With no current keyboard, the description becomes "/" and the
                    // null-conditional checks below leave every count unchanged.
                    _report.keyboard=k?.description.interfaceName+"/"+k?.name;
                    // wasPressedThisFrame is true only in the frame a key goes down, so a held key
                    // counts once; presses are counted only while the root is ready and has a
                    // controller.
                    if(k?.fKey.wasPressedThisFrame==true)_report.f++;if(k?.wKey.wasPressedThisFrame==true)_report.w++;
                    if(k?.sKey.wasPressedThisFrame==true)_report.s++;if(k?.spaceKey.wasPressedThisFrame==true)_report.space++;
                    if(k?.leftCtrlKey.wasPressedThisFrame==true)_report.ctrl++;
                    if(k?.eKey.wasPressedThisFrame==true)_report.e++;if(k?.f5Key.wasPressedThisFrame==true)_report.f5++;
                    _report.pack=_root.ActivePackId.Value;_report.mode=_root.GameplayMode.ToString();
                    _report.actor=_root.ActorEntityId.Value.ToString();_report.restored=_root.HasRestoredSave;
                    _report.flying=_root.Controller.isFlying;_report.controllerEnabled=_root.Controller.enabled;
                    _report.collisions=_root.Controller.GetComponent<CharacterController>().detectCollisions;
                    // The double cast throws InvalidCastException when the controller is another
                    // type, which the catch below records.
                    _report.current=_root.Controller.transform.position;_report.published=((VoxelPlay4SpawnAwareFirstPersonController)(object)_root.Controller).LastPublishedOwnerPosition;
                    // The report generation starts at 0, so a first ready frame with a nonzero
                    // SaveGeneration adds a row, while generation 0 adds none until it changes.
                    if(_report.generation!=_root.SaveGeneration)
                    {
                        AbilityActorRuntimeSnapshot a;
                        // Reads the root's private ability authority through reflection; a missing
                        // field or failed lookup ends in the catch below.
                        FieldInfo f=typeof(IxdeZaOfflineCompositionRoot).GetField("_abilityAuthority",BindingFlags.Instance|BindingFlags.NonPublic);
                        if(!((AbilityAuthority)f.GetValue(_root)).TryGetActor(_root.ActorEntityId,out a))throw new InvalidOperationException("Owner observation unavailable.");
                        _report.generations.Add(new GenerationRow{generation=_root.SaveGeneration,x=a.Position.X,y=a.Position.Y,z=a.Position.Z});
                        _report.generation=_root.SaveGeneration;
                    }
                    // Runs after the generation block, so the snapshot carries the current
                    // generation; resetting _nextWrite forces a write in this same frame.
                    if(!_report.hasFirstReady)
                    {
                        _report.firstReady=new ReadyObservation{observedUtc=DateTime.UtcNow.ToString("o"),
                            pack=_report.pack,mode=_report.mode,actor=_report.actor,generation=_report.generation,
                            restored=_report.restored,focused=_report.focused,flying=_report.flying,
                            controllerEnabled=_report.controllerEnabled,collisions=_report.collisions,
                            f=_report.f,w=_report.w,s=_report.s,space=_report.space,ctrl=_report.ctrl,
                            e=_report.e,f5=_report.f5,current=_report.current,published=_report.published};
                        _report.hasFirstReady=true;_nextWrite=0f;
                    }
                }
                // For example, a write at 10.00 s sets the next threshold to 10.25 s;
                // realtimeSinceStartup ignores timeScale.
                if(Time.realtimeSinceStartup>=_nextWrite){Write();_nextWrite=Time.realtimeSinceStartup+.25f;}
            }catch(Exception e){_report.failure=e.ToString();Write();enabled=false;}
        }
        /// <summary>
        /// Creates the target directory first, then replaces the whole file with the current
        /// report.
        /// </summary>
        private void Write(){Directory.CreateDirectory(Path.GetDirectoryName(_path));File.WriteAllText(_path,JsonUtility.ToJson(_report,true));}
        /// <summary>
        /// A final write keeps counts gathered since the last throttled write.
        /// </summary>
        private void OnApplicationQuit(){if(_path!=null)Write();}
    }
}
