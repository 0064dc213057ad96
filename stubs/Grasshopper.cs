// Stand-in for the Grasshopper SDK (host program): the members the component uses, and
// ComputeData, the host's call that runs a component once over the data on its inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Tests")]

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_RuntimeMessageLevel { Error, Warning, Remark }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        GH_Structure<IGH_Goo> VolatileData { get; }
        void AddVolatileData(GH_Path path, int index, object data);
    }

    public abstract class GH_Param : IGH_Param
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_Structure<IGH_Goo> VolatileData { get; } = new GH_Structure<IGH_Goo>();
        // The data used while nothing is set (the default value).
        public GH_Structure<IGH_Goo> PersistentData { get; } = new GH_Structure<IGH_Goo>();

        public void AddVolatileData(GH_Path path, int index, object data)
        {
            VolatileData.AppendRange(new IGH_Goo[0], path);
            var branch = VolatileData.get_Branch(VolatileData.Paths.IndexOf(path));
            while (branch.Count <= index)
            {
                branch.Add(null);
            }

            branch[index] = data == null ? null : data as IGH_Goo ?? Cast(data);
        }

        protected abstract IGH_Goo Cast(object data);

        internal static int Register(List<IGH_Param> list, GH_Param param, string name, string nickname, string description, GH_ParamAccess access)
        {
            param.Name = name;
            param.NickName = nickname;
            param.Description = description;
            param.Access = access;
            list.Add(param);
            return list.Count - 1;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
    }

    public class GH_InputParamManager
    {
        private readonly List<IGH_Param> list;

        internal GH_InputParamManager(List<IGH_Param> list)
        {
            this.list = list;
        }

        public IGH_Param this[int index] => list[index];

        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            return GH_Param.Register(list, new Param_Curve(), name, nickname, description, access);
        }

        public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            return GH_Param.Register(list, new Param_Point(), name, nickname, description, access);
        }

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
        {
            var param = new Param_Integer();
            param.PersistentData.Append(new GH_Integer(@default), new GH_Path(0));
            return GH_Param.Register(list, param, name, nickname, description, access);
        }
    }

    public class GH_OutputParamManager
    {
        private readonly List<IGH_Param> list;

        internal GH_OutputParamManager(List<IGH_Param> list)
        {
            this.list = list;
        }

        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            return GH_Param.Register(list, new Param_GenericObject(), name, nickname, description, access);
        }
    }

    public interface IGH_DataAccess
    {
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetData<T>(int index, ref T destination);
        bool SetDataTree<T>(int paramIndex, DataTree<T> tree) where T : IGH_Goo;
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_ComponentParamServer server;

        internal GH_DataAccess(GH_ComponentParamServer server)
        {
            this.server = server;
        }

        // An input holds its volatile data, else its persistent (default) data.
        private GH_Structure<IGH_Goo> Input(int index)
        {
            var param = (GH_Param)server.Input[index];
            return param.VolatileData.PathCount > 0 ? param.VolatileData : param.PersistentData;
        }

        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            var data = Input(index);
            tree = new GH_Structure<T>();
            for (var i = 0; i < data.PathCount; i++)
            {
                tree.AppendRange(data.get_Branch(i).Cast<T>(), data.Paths[i]);
            }

            return true;
        }

        /// <summary>
        /// Returns the first non-null item found in any branch. Grasshopper instead gives the item
        /// for the current solve iteration, so with several items this stub always returns the
        /// first.
        /// </summary>
        public bool GetData<T>(int index, ref T destination)
        {
            var item = Input(index).NonNulls.FirstOrDefault();
            if (item == null)
            {
                return false;
            }

            destination = item is T goo ? goo : (T)item.ScriptVariable();
            return true;
        }

        public bool SetDataTree<T>(int paramIndex, DataTree<T> tree) where T : IGH_Goo
        {
            var data = server.Output[paramIndex].VolatileData;
            data.Clear();
            foreach (var path in tree.Paths)
            {
                data.AppendRange(tree.Branch(path).Cast<IGH_Goo>(), path);
            }

            return true;
        }
    }

    public abstract class GH_Component
    {
        private readonly List<Tuple<GH_RuntimeMessageLevel, string>> messages = new List<Tuple<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
            Params = new GH_ComponentParamServer();
            RegisterInputParams(new GH_InputParamManager(Params.Input));
            RegisterOutputParams(new GH_OutputParamManager(Params.Output));
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public GH_ComponentParamServer Params { get; }
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public Bitmap Icon_24x24 => Icon;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            messages.Add(Tuple.Create(level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            return messages.Where(m => m.Item1 == level).Select(m => m.Item2).ToList();
        }

        /// <summary>
        /// SolveInstance runs exactly once here, whereas Grasshopper calls it again for each item
        /// or list when inputs with item or list access hold several.
        /// </summary>
        public void ComputeData()
        {
            messages.Clear();
            foreach (var param in Params.Output)
            {
                param.VolatileData.Clear();
            }

            SolveInstance(new GH_DataAccess(Params));
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Curve : GH_Param
    {
        protected override IGH_Goo Cast(object data) => new GH_Curve((Curve)data);
    }

    public class Param_Point : GH_Param
    {
        protected override IGH_Goo Cast(object data) => new GH_Point((Point3d)data);
    }

    public class Param_Integer : GH_Param
    {
        public Dictionary<string, int> NamedValues { get; } = new Dictionary<string, int>();

        public void AddNamedValue(string name, int value)
        {
            NamedValues[name] = value;
        }

        protected override IGH_Goo Cast(object data) => new GH_Integer((int)data);
    }

    public class Param_GenericObject : GH_Param
    {
        protected override IGH_Goo Cast(object data) => (IGH_Goo)data;
    }
}

namespace Grasshopper.Kernel.Data
{
    public class GH_Path
    {
        public GH_Path(params int[] args)
        {
            Indices = args;
        }

        public int[] Indices { get; }

        public GH_Path AppendElement(int element) => new GH_Path(Indices.Concat(new[] { element }).ToArray());

        public GH_Path CullElement() => new GH_Path(Indices.Take(Indices.Length - 1).ToArray());

        public override bool Equals(object obj) => obj is GH_Path other && Indices.SequenceEqual(other.Indices);

        public override int GetHashCode() => Indices.Aggregate(17, (hash, index) => hash * 31 + index);

        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    public class GH_Structure<T> where T : IGH_Goo
    {
        private readonly List<GH_Path> paths = new List<GH_Path>();
        private readonly List<List<T>> branches = new List<List<T>>();

        public int PathCount => paths.Count;
        public IList<GH_Path> Paths => paths;
        public IEnumerable<T> NonNulls => branches.SelectMany(b => b).Where(item => item != null);

        public IList get_Branch(int index) => branches[index];

        public void Append(T data, GH_Path path) => AppendRange(new[] { data }, path);

        public void AppendRange(IEnumerable<T> data, GH_Path path)
        {
            var index = paths.IndexOf(path);
            if (index < 0)
            {
                paths.Add(path);
                branches.Add(new List<T>());
                index = paths.Count - 1;
            }

            branches[index].AddRange(data);
        }

        public void Clear()
        {
            paths.Clear();
            branches.Clear();
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected GH_Goo()
        {
        }

        protected GH_Goo(T value)
        {
            Value = value;
        }

        public virtual T Value { get; set; }

        public virtual object ScriptVariable() => Value;
    }

    public class GH_Curve : GH_Goo<Curve>
    {
        public GH_Curve(Curve curve) : base(curve)
        {
        }
    }

    public class GH_Point : GH_Goo<Point3d>
    {
        public GH_Point(Point3d point) : base(point)
        {
        }
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer(int value) : base(value)
        {
        }
    }
}

namespace Grasshopper
{
    public class DataTree<T>
    {
        private readonly List<GH_Path> paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> branches = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => paths;

        public List<T> Branch(GH_Path path) => branches.TryGetValue(path, out var branch) ? branch : null;

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.ContainsKey(path))
            {
                paths.Add(path);
                branches[path] = new List<T>();
            }

            return branches[path];
        }

        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
    }
}
