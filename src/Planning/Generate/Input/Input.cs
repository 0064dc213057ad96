/*
 * Data classes for a generation request: a boundary, facades, an entrance and overrides, plus the
 * room program, country, validation flag and try index. Input gathers these parts, and Total wraps
 * one Input.
 */
using ClipperLib;
using Geometry;
using System.Collections.Generic;
using Yolo.Utils;

namespace Planning.Generate.Input
{
    public class Input
    {
        public Input(Geometry geometry, Preferences preferences, Settings settings, string emailAddress)
        {
            Geometry = geometry;
            Preferences = preferences;
            Settings = settings;
            EmailAddress = emailAddress;
        }

        public Geometry Geometry { get; set; }
        public Preferences Preferences { get; set; }
        public Settings Settings { get; set; }
        public string EmailAddress { get; set; }

        public Input DeepCopy()
        {
            var ok = false;
            // The copy is made by serializing this object to text with the project's IO helpers
            // and deserializing that text into a new Input.
            return IO.SafeDeserialize<Input>(IO.Serialize(this, false), false, ref ok);
        }
    }

    public class Geometry
    {
        public Geometry(PFPolygon boundary, List<PFPolyline> facades, IntPoint entrance, List<Override> overrides)
        {
            Boundary = boundary;
            Facades = facades;
            Entrance = entrance;
            Overrides = overrides;
        }

        public PFPolygon Boundary { get; set; }
        public List<PFPolyline> Facades { get; set; }
        public IntPoint Entrance { get; set; }
        public List<Override> Overrides { get; set; }
    }

    public class Override
    {
    }

    public class Preferences
    {
        public Preferences(Program program, string country)
        {
            Program = program;
            Country = country;
        }

        public Program Program { get; set; }
        public string Country { get; set; }
    }

    public class Settings
    {
        public Settings(bool validate, int tryIndex)
        {
            Validate = validate;
            TryIndex = tryIndex;
        }

        public bool Validate { get; set; }
        public int TryIndex { get; set; }
    }

    public class Program
    {
        /// <summary>
        /// The parameters are positional ints, so swapping two of them still compiles; callers must
        /// keep this order.
        /// </summary>
        public Program(int beds, int baths, int wc, int storage, int kitchen, int walkInCloset, int fuseBox, int shaft)
        {
            Beds = beds;
            Baths = baths;
            WC = wc;
            Storage = storage;
            Kitchen = kitchen;
            WalkInCloset = walkInCloset;
            FuseBox = fuseBox;
            Shaft = shaft;
        }

        public int Beds { get; set; }
        public int Baths { get; set; }
        public int WC { get; set; }
        public int Storage { get; set; }
        public int Kitchen { get; set; }
        public int WalkInCloset { get; set; }
        public int FuseBox { get; set; }
        public int Shaft { get; set; }
    }

    public class Total
    {
        public Total(Input input)
        {
            Input = input;
        }

        public Input Input { get; set; }
    }
}
