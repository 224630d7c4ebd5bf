/*
 * Pairs a native template intent with its read set under one storage budget. FromPlan builds both
 * parts from a plan. Create checks that both are bound to the budget, unclaimed and consistent
 * before claiming them, so each part belongs to at most one preparation. All access and disposal
 * are tied to the thread that constructed the instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxdeZa.Core.World;

namespace IxdeZa.Integrations.VoxelPlay4
{
 /// <summary>
 /// A template's native write intent with the exact read facts it was planned against, both owned
 /// by one budget. Execution can be claimed once.
 /// </summary>
 internal sealed class NativeTemplatePreparationV2:IDisposable
 {
  NativeTemplateIntentV2? _intent;NativeTemplateReadSetV2? _reads;NativeStorageBudget? _budget;bool _executionClaimed;
  /// <summary>
  /// Recorded at construction; RequireLive and Dispose throw for any other thread.
  /// </summary>
  readonly int _thread=Thread.CurrentThread.ManagedThreadId;
  NativeTemplatePreparationV2(){}
  internal static NativeTemplatePreparationV2 FromPlan(VoxelTemplatePlan plan,IReadOnlyList<NativeChunkHash> hashes,NativeStorageBudget budget)
  {if(plan is null||hashes is null||budget is null)throw new ArgumentNullException();NativeTemplateIntentV2? intent=null;NativeTemplateReadSetV2? reads=null;
   // After Create succeeds the locals are cleared, so the finally block disposes only parts built
   // before a failure.
   try{intent=NativeTemplateIntentV2.FromPlan(plan,hashes,budget);reads=NativeTemplateReadSetV2.FromPlan(plan,budget);var result=Create(intent,reads,budget);intent=null;reads=null;return result;}
   finally{reads?.Dispose();intent?.Dispose();}}
  /// <summary>Both halves must share the budget, and the reads must cover every chunk the intent reads; both are then claimed.</summary>
  internal static NativeTemplatePreparationV2 Create(NativeTemplateIntentV2 intent,NativeTemplateReadSetV2 reads,NativeStorageBudget budget)
  {if(intent is null||reads is null||budget is null)throw new ArgumentNullException();if(!intent.IsBoundToBudget(budget)||!reads.IsBoundToBudget(budget))throw new ArgumentException("Preparation requires one exact admitted budget.");
   // Every check runs before either claim, so a failed coverage check leaves both parts unclaimed
   // for the caller to dispose.
   intent.RequireUnclaimedPreparation();reads.RequireUnclaimedPreparation();reads.RequireIntentReadCoverage(intent);intent.ClaimPreparation();reads.ClaimPreparation();
   return new NativeTemplatePreparationV2{_intent=intent,_reads=reads,_budget=budget};}
  void RequireLive(){if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Template preparation belongs to its root thread.");if(_intent is null)throw new ObjectDisposedException(nameof(NativeTemplatePreparationV2));}
  public NativeTemplateIntentV2 Intent{get{RequireLive();return _intent!;}}
  public NativeTemplateReadSetV2 ReadFacts{get{RequireLive();return _reads!;}}
  internal bool IsBoundToBudget(NativeStorageBudget budget){RequireLive();return ReferenceEquals(_budget,budget);}
  internal void RequireUnclaimedExecution(){RequireLive();if(_executionClaimed)throw new InvalidOperationException("Template preparation already has an execution owner.");}
  /// <summary>
  /// A second call fails in RequireUnclaimedExecution, so the flag only ever moves from false to
  /// true.
  /// </summary>
  internal void ClaimExecution(){RequireUnclaimedExecution();_executionClaimed=true;}
  public void Dispose()
  {if(Thread.CurrentThread.ManagedThreadId!=_thread)throw new InvalidOperationException("Template preparation disposal belongs to its root thread.");var intent=_intent;var reads=_reads;_intent=null;_reads=null;_budget=null;
   // Clearing the fields first makes a repeat Dispose a no-op; the intent is disposed even if
   // disposing the reads throws.
   try{reads?.Dispose();}finally{intent?.Dispose();}}
 }
}
