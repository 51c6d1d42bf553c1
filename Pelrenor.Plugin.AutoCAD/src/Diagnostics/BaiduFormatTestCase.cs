/*
 * Names one raw MText sample that the Baidu format diagnostic run translates.
 */
namespace Pelrenor.Plugin.AutoCAD.Diagnostics;

public sealed record BaiduFormatTestCase(string Name, string RawMText);
