// The host's part: what Grasshopper does with the component. Each geometry argument is one branch
// {i}: "x,y x,y ...|ex,ey|fx,fy fx,fy[;fx,fy ...]" (boundary, entrance, facades, in model units).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using PlanFinderGH.Components;
using Rhino;
using Rhino.Geometry;
using Yolo;

// The document starts in metres with a tolerance of 0.001 and is made the active one, so code that
// reads RhinoDoc.ActiveDoc sees these units; a units= argument may change them later.
var doc = new RhinoDoc { ModelUnitSystem = UnitSystem.Meters, ModelAbsoluteTolerance = 0.001 };
RhinoDoc.ActiveDoc = doc;
var component = new GenerateComponent();
var inputs = component.Params.Input;
// A name=value argument feeds input 3 plus the key's position here: beds goes to input 3, baths to
// input 4, and so on up to country at input 10.
var keys = new[] { "beds", "baths", "wc", "storage", "kitchen", "closet", "meterbox", "country" };
var branch = 0;
foreach (var arg in args)
{
    // An argument with exactly one '=' is a setting such as "beds=2"; any other argument is read
    // as a geometry branch.
    var pair = arg.Split('=');
    if (pair.Length == 2)
    {
        if (pair[0] == "units")
        {
            // The enum name is matched without regard to case, for example units=millimeters. The
            // solve runs only after the loop, so this argument may come before or after the
            // geometry.
            doc.ModelUnitSystem = (UnitSystem)Enum.Parse(typeof(UnitSystem), pair[1], true);
        }
        else
        {
            // A number is used as given; any other value is parsed as a Country name and passed as
            // that member's integer.
            var value = int.TryParse(pair[1], out var number) ? number : (int)Enum.Parse(typeof(Country), pair[1], true);
            inputs[3 + Array.IndexOf(keys, pair[0])].AddVolatileData(new GH_Path(0), 0, value);
        }

        continue;
    }

    // Only geometry arguments use up a branch number, so the first geometry argument lands on {0}
    // however many settings come before it.
    var path = new GH_Path(branch++);
    var parts = arg.Split('|');
    if (parts[0] != "")
    {
        var boundary = Points(parts[0]);
        // The first point is repeated at the end so the boundary curve is closed.
        boundary.Add(boundary[0]);
        inputs[0].AddVolatileData(path, 0, new PolylineCurve(boundary));
    }

    if (parts.Length > 1 && parts[1] != "")
    {
        // Only the first point of the entrance part is used.
        inputs[1].AddVolatileData(path, 0, Points(parts[1])[0]);
    }

    // Each facade is an open polyline and is stored at item index i on this branch.
    var facades = parts.Length > 2 ? parts[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
    for (var i = 0; i < facades.Length; i++)
    {
        inputs[2].AddVolatileData(path, i, new PolylineCurve(Points(facades[i])));
    }
}

component.ComputeData();
var icon = component.Icon_24x24;
Console.WriteLine($"{component.Name} ({component.Category} > {component.SubCategory}), {inputs.Count} inputs, icon {icon?.Width}x{icon?.Height}");
// Messages are printed by level: errors first, then warnings, then remarks.
foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
{
    foreach (var message in component.RuntimeMessages(level))
    {
        Console.WriteLine($"{level}: {message}");
    }
}

var output = component.Params.Output[0].VolatileData;
for (var i = 0; i < output.PathCount; i++)
{
    Console.WriteLine($"{output.Paths[i]}: {output.get_Branch(i).Count} plan(s)");
    foreach (var plan in output.get_Branch(i))
    {
        Console.WriteLine("  " + plan);
    }
}

// The text holds space-separated "x,y" pairs parsed with the invariant culture, so '.' is the
// decimal mark; z is always 0, and a pair with only one number makes c[1] throw.
static List<Point3d> Points(string text) => text
    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
    .Select(p => p.Split(',').Select(c => double.Parse(c, CultureInfo.InvariantCulture)).ToArray())
    .Select(c => new Point3d(c[0], c[1], 0))
    .ToList();
