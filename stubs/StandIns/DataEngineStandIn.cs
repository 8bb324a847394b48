// Stand-in for the data engine: an in-process store of experiments, measurements and configuration, with the
// protein methods, dyes and colorimetric standard curves seeded from the JSON files in StandInData/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataStorage.Schema;
using NServiceKit.Text;
using Pegasus.Backend.Core.DataObjects;
using Pegasus.Client.Core.Infrastructure;
using Pegasus.Client.Core.Messaging;
using Pegasus.Client.Core.ViewObjects;
using Pegasus.Common.Contracts.DataEngine;
using Pegasus.Common.Contracts.Instrument.TransferObjects;
using Pegasus.Common.Utilities;
using Prism.Events;

namespace Pegasus.StandIns
{
    /// <summary>An experiment as the data engine keeps it.</summary>
    public class Experiment
    {
        public Guid Id { get; set; }

        /// <summary>The application's major type: "ProteinA205", "ProteinA280", "ProteinsAndLabels" or "Colorimetrics".</summary>
        public string Application { get; set; }

        public string ApplicationType { get; set; }

        public bool IsEnded { get; set; }

        public DateTime EndedAt { get; set; }

        public List<MeasurementTO> Measurements { get; set; } = new List<MeasurementTO>();
    }

    public class DataEngineStandIn : IDataEngineClient
    {
        private readonly IEventAggregator _eventAggregator;
        private readonly List<ProteinMethodData> _methods;
        private readonly List<DyeData> _dyes;
        private readonly List<ColorimetricsStandardData> _standardCurves;

        public DataEngineStandIn(IEventAggregator eventAggregator, string dataFolder = null)
        {
            _eventAggregator = eventAggregator;
            dataFolder ??= Path.Combine(AppContext.BaseDirectory, "StandInData");
            _methods = File.ReadAllText(Path.Combine(dataFolder, "protein-methods.json")).FromJson<List<ProteinMethodData>>();
            _dyes = File.ReadAllText(Path.Combine(dataFolder, "dyes.json")).FromJson<List<DyeData>>();
            _standardCurves = File.ReadAllText(Path.Combine(dataFolder, "colorimetric-standards.json"))
                .FromJson<List<ColorimetricsStandardData>>();
        }

        public List<Experiment> Experiments { get; } = new List<Experiment>();

        /// <summary>What SaveConfiguration saved, merged by key.</summary>
        public Dictionary<string, string> Configuration { get; } = new Dictionary<string, string>();

        /// <summary>Adds a measurement to its experiment (created on its first measurement) or replaces the one with its Id.</summary>
        public void StoreMeasurement(MeasurementTO measurementTo, string application)
        {
            var experiment = Experiments.FirstOrDefault(e => e.Id == measurementTo.ExperimentId);
            if (experiment == null)
            {
                experiment = new Experiment
                {
                    Id = measurementTo.ExperimentId,
                    Application = application,
                    ApplicationType = measurementTo.AppTypeSearchable
                };
                Experiments.Add(experiment);
            }

            var index = experiment.Measurements.FindIndex(m => m.Id == measurementTo.Id);
            if (index >= 0)
            {
                experiment.Measurements[index] = measurementTo;
            }
            else
            {
                experiment.Measurements.Add(measurementTo);
            }
        }

        public void EndExperiment(Guid experimentId)
        {
            var experiment = Experiments.FirstOrDefault(e => e.Id == experimentId);
            if (experiment != null)
            {
                experiment.IsEnded = true;
                experiment.EndedAt = DateTime.Now;
            }
        }

        public void UpdateMeasurementBlobData(Guid measurementId, Dictionary<string, object> blobData)
        {
            var measurement = Experiments.SelectMany(e => e.Measurements).FirstOrDefault(m => m.Id == measurementId);
            if (measurement != null)
            {
                measurement.Blob = blobData.SerializeToBytes();
            }
        }

        public void QueryProteinMethods()
        {
            Reply(() => _eventAggregator.GetEvent<PubSubEvent<IProteinMethodQueryResponseEvent>>()
                .Publish(new ProteinMethodQueryResponse { Methods = _methods.ToList() }));
        }

        public void QueryDyes()
        {
            Reply(() => _eventAggregator.GetEvent<PubSubEvent<IDyeQueryResponseEvent>>().Publish(new DyeQueryResponse { Dyes = _dyes.ToList() }));
        }

        public void QueryColorimetricsStandardData()
        {
            Reply(() => _eventAggregator.GetEvent<PubSubEvent<IColorimetricsStandardDataQueryEvent>>()
                .Publish(new StandardDataQueryResponse { IsSucceeded = true, StandardDatas = _standardCurves.Concat(MeasuredCurves()).ToList() }));
        }

        /// <summary>The standard curve of each ended colorimetric experiment: the standards that its last standard stored.</summary>
        private IEnumerable<ColorimetricsStandardData> MeasuredCurves()
        {
            foreach (var experiment in Experiments.Where(e => e.IsEnded && e.Application == "Colorimetrics"))
            {
                var blob = experiment.Measurements.LastOrDefault(m => m.MeasurementType == "Standard")?.Blob.DeserializeDictionaryFromBytes();
                if (blob == null)
                {
                    continue;
                }

                var args = TypeSerializer.DeserializeFromString<Dictionary<string, string>>((string)blob[BlobKeys.WorkflowArgs]);
                yield return new ColorimetricsStandardData
                {
                    ExperimentId = experiment.Id,
                    StandardDataName = $"{experiment.ApplicationType} curve ({experiment.EndedAt:g})",
                    Location = args["BeamPath"],
                    CreationDate = experiment.EndedAt,
                    StandardDataInfos = ((string)blob[BlobKeys.Standards]).FromJson<List<StandardDataInfo>>()
                };
            }
        }

        public void QueryMeasurements(Guid experimentId)
        {
            var measurements = Experiments.FirstOrDefault(e => e.Id == experimentId)?.Measurements ?? new List<MeasurementTO>();
            var copies = measurements.Select(m => new MeasurementTO
            {
                Id = m.Id,
                ExperimentId = m.ExperimentId,
                MeasurementType = m.MeasurementType,
                AppTypeSearchable = m.AppTypeSearchable,
                Blob = (byte[])m.Blob?.Clone()
            }).ToList();
            Reply(() => _eventAggregator.GetEvent<PubSubEvent<IMeasurementQueryResponseEvent>>()
                .Publish(new MeasurementQueryResponse { ExperimentId = experimentId, Measurements = copies }));
        }

        /// <summary>
        /// A server's reply arrives after the request returns: in a host it is posted to the UI context
        /// (so a dialog that queries in its constructor is opened before the reply); without a UI, at once.
        /// </summary>
        private static void Reply(Action publish)
        {
            var context = Extensions.UISynchronizationContext;
            if (context == null)
            {
                publish();
            }
            else
            {
                context.Post(_ => publish(), null);
            }
        }

        public void SaveConfiguration(Dictionary<string, string> configuration)
        {
            foreach (var entry in configuration)
            {
                Configuration[entry.Key] = entry.Value;
            }
        }

        private class ProteinMethodQueryResponse : IProteinMethodQueryResponseEvent
        {
            public IEnumerable<ProteinMethodData> Methods { get; set; }
        }

        private class DyeQueryResponse : IDyeQueryResponseEvent
        {
            public IEnumerable<DyeData> Dyes { get; set; }
        }

        private class StandardDataQueryResponse : IColorimetricsStandardDataQueryEvent
        {
            public bool IsSucceeded { get; set; }

            public IEnumerable<ColorimetricsStandardData> StandardDatas { get; set; }
        }

        private class MeasurementQueryResponse : IMeasurementQueryResponseEvent
        {
            public Guid ExperimentId { get; set; }

            public IEnumerable<MeasurementTO> Measurements { get; set; }
        }
    }
}
