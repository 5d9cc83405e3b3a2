/*
 * Defines an IO exception that keeps the path of the owned output stage together with the
 * underlying error.
 */
using System;
using System.IO;
namespace Lorvidex.HandoffSpike {
public sealed class ExecutablePreparationFailure:IOException {
 public readonly string OwnedOutputPath;
 public ExecutablePreparationFailure(string path,Exception error):base("Helper executable preparation failed; retain the named owned stage for reconciliation.",error){OwnedOutputPath=path;}
}
}
