using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.Linearization
{
	public class LinearizationResultsExportService : ILinearizationResultsExportService
	{
		public const string TxtDefaultFileName = "MeasureLINK Linearization Results.txt";
		public const string TxtExtension = "txt";
		public const string TxtFilter = "Text (txt)|*.txt";

		private readonly IProduct product;
		private readonly ICommonDialogService dialogService;

		public LinearizationResultsExportService(IProduct product, ICommonDialogService dialogService)
		{
			this.product = product;
			this.dialogService = dialogService;
		}

		#region Implementation of ILinearizationResultsExportService

		/// <summary>
		/// Does nothing if the user cancels the save dialog; otherwise writes the whole report at
		/// once, replacing any existing file.
		/// </summary>
		public void ExportTxt(
			MagnetConfiguration configuration,
			double maxVoltage,
			double rampRateVoltsPerSecond,
			double settleTimeInSeconds,
			IReadOnlyList<LinearizationData> collectedData,
			IList<LinearizationData> averageData,
			LinearizationDataPoint[] linearizationData,
			object owner)
		{
			string defaultPath = Path.Combine(this.product.DocumentDirectory, TxtDefaultFileName);
			if (!this.dialogService.ShowSaveFileDialog
				(owner: owner,
				defaultPath: defaultPath,
				defaultExt: TxtExtension,
				filter: TxtFilter,
				overwritePrompt: true,
				path: out string filePath))
			{
				return;
			}

			// Section order here fixes the layout of the report file.
			StringBuilder report = new StringBuilder();
			this.AppendHeader(report);
			this.AppendMagnetConfiguration(report, configuration);
			this.AppendInputParameters(report, maxVoltage, rampRateVoltsPerSecond, settleTimeInSeconds);
			this.AppendRawData(report, collectedData);
			this.AppendAveragedData(report, averageData);
			this.AppendResults(report, linearizationData);
			File.WriteAllText(filePath, report.ToString());
		}

		#endregion Implementation of ILinearizationResultsExportService

		#region Private Helpers

		private void AppendHeader(StringBuilder report)
		{
			report.AppendLine("MeasureLINK F71 Field Platform Linearization Results");
			// Date and time come from separate DateTime.Now reads, so they can disagree across
			// midnight.
			report.AppendLine(DateTime.Now.ToLongDateString());
			report.AppendLine(DateTime.Now.ToLongTimeString());
		}

		private void AppendMagnetConfiguration(StringBuilder report, MagnetConfiguration configuration)
		{
			report.AppendLine(string.Empty);
			report.AppendLine("Magnet Configuration:");
			report.AppendLine("Teslameter: " + configuration.Teslameter);
			report.AppendLine("PowerSupply: " + configuration.PowerSupply);
			report.AppendLine("Magnet: " + configuration.Magnet);
			report.AppendLine("PoleCap: " + configuration.PoleCap);
			report.AppendLine("AirGap: " + configuration.AirGap);
			report.AppendLine("Optimization: " + configuration.Optimization);
		}

		private void AppendInputParameters(StringBuilder report, double maxVoltage, double rampRateVoltsPerSecond,
			double settleTimeInSeconds)
		{
			report.AppendLine(string.Empty);
			report.AppendLine("Input parameters:");
			report.AppendLine($"Maximum voltage: {maxVoltage}[V]");
			report.AppendLine($"Ramp rate: {rampRateVoltsPerSecond}[V/s]");
			report.AppendLine($"Settle time: {settleTimeInSeconds}[s]");
		}

		private void AppendRawData(StringBuilder report, IReadOnlyList<LinearizationData> collectedData)
		{
			report.AppendLine(string.Empty);
			report.AppendLine("Raw data:");
			foreach(LinearizationData linData in collectedData)
			{
				string pass = linData.IsFirstPass ? "First" : "Second";
				// Fields are written with three decimals, for example 0.12345 becomes "0.123".
				report.AppendLine($"Index: {linData.PointIndex}, Voltage: {linData.Voltage.ToString("f3")}[V], " +
				                  $"Field: {linData.Field.ToString("f3")}[Oe], Pass: {pass}");
			}
		}

		private void AppendAveragedData(StringBuilder report, IList<LinearizationData> averageData)
		{
			report.AppendLine(string.Empty);
			report.AppendLine("Averaged data:");
			foreach(LinearizationData data in averageData)
			{
				report.AppendLine($"Index: {data.PointIndex}, Voltage: {data.Voltage.ToString("f3")}[V], " +
				                  $"Field: {data.Field.ToString("f3")}[Oe]");
			}
		}

		private void AppendResults(StringBuilder report, LinearizationDataPoint[] linearizationData)
		{
			report.AppendLine(string.Empty);
			report.AppendLine("Curvature:");
			report.AppendLine("Field [Oe], Voltage [V], Curvature");
			foreach(LinearizationDataPoint dataPoint in linearizationData)
			{
				// G3 keeps three significant digits, so 12345.6 Oe prints as "1.23E+04"; curvature
				// uses E4, for example "1.2346E-003".
				report.AppendLine($"{dataPoint.FieldInOersted.ToString("G3")}, {dataPoint.VoltageInVolts.ToString("G3")}, " +
				                  $"{dataPoint.Curvature.ToString("E4")}");
			}
		}

		#endregion Private Helpers
	}
}
