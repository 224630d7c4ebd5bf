using System.Linq;
using UnityEngine;
using IxdeZa.Core.Persistence;
using IxdeZa.Integrations.VoxelPlay4;

namespace IxdeZa.Bootstrap
{
    public sealed partial class IxdeZaTerrainTravelProbe
    {
        /// <summary>
        /// Records the baseline route of a freshly created world: from the spawn feet cell out to
        /// the first terrain whose support chunk is not yet populated, then back again. The route
        /// carries the saved world's provenance so replays run only against that world.
        /// </summary>
        private static Route CreateLiveRoute(IxdeZaOfflineCompositionRoot root,WorldSaveImage world)
        {
            var env=root.Environment;var character=root.Controller.characterController;
            var recipe=env.world.detailGenerators.OfType<IsekaiLandmarkGenerator>().Single();
            var structures=recipe.GenerationPlan.Where(e=>!e.IsRoute).ToArray();
            // The first row is the spawn cell itself, so the replay starts without moving.
            var position=root.Controller.transform.position;
            var start=new Vector3Int(Mathf.FloorToInt(position.x),Mathf.RoundToInt(position.y+character.center.y-character.height*.5f),Mathf.FloorToInt(position.z));
            var cells=FindExtension(env,start,ReadRecipeHeights(recipe),structures);
            var rows=new System.Collections.Generic.List<ExpectedRow>();
            for(int pass=0;pass<2;pass++)
            {
                var sequence=pass==0?cells:cells.AsEnumerable().Reverse().ToArray();
                for(int step=0;step<sequence.Length;step++)
                {
                    var row=new ExpectedRow{leg=pass,step=step,target=sequence[step],rising=step>0&&sequence[step].y>sequence[step-1].y};
                    if(step>0&&sequence[step].y<sequence[step-1].y)row.downhillAim=new Vector2(sequence[step].x-sequence[step-1].x,sequence[step].z-sequence[step-1].z).normalized*.15f;
                    rows.Add(row);
                }
            }
            var provenance=world.GenerationProvenance;
            return new Route{unpopulatedExtension=true,seed=env.world.seed,worldId=provenance.WorldId.ToString(),actorId=root.ActorEntityId.ToString(),
                templateKey=provenance.TemplateKey.Value,templateSourceHash=provenance.TemplateSourceHash.ToString(),configHash=provenance.ConfigHash.ToString(),observations=rows.ToArray()};
        }
    }
}
