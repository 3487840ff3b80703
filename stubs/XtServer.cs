// Stand-in for the xT microscope server, which can't be had here: the Fei.XT.Instrument.gen interop types and
// the OMPathLiterals that EdsMicroscope_23 calls, over one in-memory instrument a process. It drives no
// microscope; the detector's and camera's part (spectrum channels, output count rate, a CCD source's state)
// is set from outside, by the example and the tests.
using System;
using System.Collections.Generic;
using System.IO;

namespace Fei.XT.Instrument.gen
{
    public enum enScanMode
    {
        PointAndShoot
    }

    public enum enDataSourceState
    {
        Stopped,
        Acquiring
    }

    public interface IObjectModel
    {
        object GetObject(string path);
    }

    public interface IColorSemContext
    {
        bool IsValid();

        void SaveToDisk(string path, object promise);
    }

    public interface IColorSemEdsSource
    {
        bool Enabled { get; set; }

        void Reset();

        uint[] GetSpectrum(enScanMode scanMode, out SpectrumMetaData metaData);
    }

    public interface IImageDataSource
    {
        enDataSourceState State { get; }

        void Stop();
    }

    public struct SpectrumMetaData
    {
        public SpectrumStatistics Statistics;
    }

    public struct SpectrumStatistics
    {
        public SpectrumRate Rate;
    }

    public struct SpectrumRate
    {
        public uint OutputCount;
    }

    public class CoObjectModel : IObjectModel
    {
        private static readonly Dictionary<string, object> Objects = CreateInstrument();

        public object GetObject(string path)
        {
            return Objects[path];
        }

        private static Dictionary<string, object> CreateInstrument()
        {
            var manager = new CoColorSemManager();
            return new Dictionary<string, object>
            {
                ["Instrument.AnalyticalData.ColorSEM.ColorSemManager"] = manager,
                ["Instrument.AnalyticalData.ColorSEM.ColorSemEdsSource"] = new CoColorSemEdsSource(manager),
                [OMPathLiterals.Instrument.DataSources.DataSource9] = new CoImageDataSource(),
                [OMPathLiterals.Instrument.DataSources.DataSource10] = new CoImageDataSource(),
                [OMPathLiterals.Instrument.DataSources.DataSource11] = new CoImageDataSource(),
                [OMPathLiterals.Instrument.DataSources.DataSource12] = new CoImageDataSource()
            };
        }
    }

    public class CoColorSemManager
    {
        private ColorSemContext _activeContext = new ColorSemContext(1);

        public event Action ActiveContextChanged;

        public IColorSemContext GetActiveContext()
        {
            return _activeContext;
        }

        internal void StartNewContext()
        {
            _activeContext.Valid = false;
            _activeContext = new ColorSemContext(_activeContext.Number + 1);
            ActiveContextChanged?.Invoke();
        }
    }

    internal class ColorSemContext : IColorSemContext
    {
        internal readonly int Number;
        internal bool Valid = true;

        internal ColorSemContext(int number)
        {
            Number = number;
        }

        public bool IsValid()
        {
            return Valid;
        }

        public void SaveToDisk(string path, object promise)
        {
            File.WriteAllText(path, "ColorSEM context " + Number);
        }
    }

    public class CoColorSemEdsSource : IColorSemEdsSource
    {
        private readonly CoColorSemManager _manager;

        internal CoColorSemEdsSource(CoColorSemManager manager)
        {
            _manager = manager;
        }

        public bool Enabled { get; set; }

        public uint[] Channels { get; set; } = new uint[0];

        public uint OutputCount { get; set; }

        public void Reset()
        {
            Channels = new uint[0];
            _manager.StartNewContext();
        }

        public uint[] GetSpectrum(enScanMode scanMode, out SpectrumMetaData metaData)
        {
            metaData = new SpectrumMetaData();
            metaData.Statistics.Rate.OutputCount = OutputCount;
            return (uint[])Channels.Clone();
        }
    }

    public class CoImageDataSource : IImageDataSource
    {
        public enDataSourceState State { get; set; }

        public void Stop()
        {
            State = enDataSourceState.Stopped;
        }
    }
}

namespace OMPathLiterals
{
    public static class Instrument
    {
        public static class DataSources
        {
            public const string DataSource9 = "Instrument.DataSources.DataSource9";
            public const string DataSource10 = "Instrument.DataSources.DataSource10";
            public const string DataSource11 = "Instrument.DataSources.DataSource11";
            public const string DataSource12 = "Instrument.DataSources.DataSource12";
        }
    }
}
