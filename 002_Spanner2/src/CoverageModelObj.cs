// The document's coverage model (DocumentObj.CoverageModel) is a CoverageDemandModel; some
// callers name it CoverageModelObj.
global using CoverageModelObj = Spanner2.CoverageDemandModel;
