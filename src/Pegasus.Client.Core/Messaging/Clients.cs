/*
 * Declares the client side of the measure and data engines as fire-and-forget calls: every method
 * returns void, so a caller learns of results only through events. The measure engine has a blank
 * call and a sample call for each of four methods, each taking that method's settings type; the
 * sample calls also take the sample's name. The data engine updates a measurement's blob data,
 * runs four queries and saves the dictionary that ConfigurationData.SaveToDatabase builds.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Contracts.MeasureEngine;

namespace Pegasus.Client.Core.Messaging
{
    /// <summary>The measure engine; results come back as PubSubEvent&lt;IMeasurementResultEvent&gt;.</summary>
    public interface IMeasureEngineClient
    {
        void StartProteinA205BlankMeasurement(ProteinA205Settings settings);

        void StartProteinA205SampleMeasurement(string sampleName, ProteinA205Settings settings);

        void StartProteinA280BlankMeasurement(ProteinA280Settings settings);

        void StartProteinA280SampleMeasurement(string sampleName, ProteinA280Settings settings);

        void StartProteinsAndLabelsBlankMeasurement(ProteinsAndLabelsSettings settings);

        void StartProteinsAndLabelsSampleMeasurement(string sampleName, ProteinsAndLabelsSettings settings);

        void StartColorimetricsBlankMeasurement(ColorimetricsSettings settings);

        void StartColorimetricsSampleMeasurement(string sampleName, ColorimetricsSettings settings);

        void EndExperiment();
    }

    /// <summary>The data engine; query answers come back as PubSubEvent&lt;I…Event&gt;.</summary>
    public interface IDataEngineClient
    {
        void UpdateMeasurementBlobData(Guid measurementId, Dictionary<string, object> blobData);

        void QueryProteinMethods();

        void QueryDyes();

        void QueryColorimetricsStandardData();

        void QueryMeasurements(Guid experimentId);

        void SaveConfiguration(Dictionary<string, string> configuration);
    }

    public interface ISignatureEngineClient
    {
    }

    public interface IInstrumentConfigClient
    {
    }
}
