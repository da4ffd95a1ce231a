/*
 * Checks that IsInterfacePoint answers 1 only for a point whose pointsource equals the interface's
 * text, case included, and that CompareNoCase orders names ignoring case. Also checks the identity
 * the module registers, and that each root slot holds its own handle from create to delete.
 */
using System.Collections.Generic;
using OSIsoft.AF;
using OSIsoft.AF.PI;
using b;
using Xunit;

public unsafe class PointsNamesRootsTests
{
    private static PIPoint Point(string pointSource)
    {
        Dictionary<string, object> attributes = new Dictionary<string, object> { ["pointtype"] = "float32" };
        if (pointSource != null)
        {
            // PIPoint ignores the case of attribute names, so "PointSource" here and "pointsource"
            // in the example reach the same attribute.
            attributes["PointSource"] = pointSource;
        }
        return new PIPoint(new PIServer(), "sinusoid", attributes);
    }

    [Fact]
    public void IsInterfacePointTellsTheInterfacesOwnPoints()
    {
        Assert.Equal(1, Module1.IsInterfacePoint(Point(InterfacePoint.Source())));
    }

    [Fact]
    public void IsInterfacePointRefusesOtherTextOtherCaseAndNoAttribute()
    {
        Assert.Equal(0, Module1.IsInterfacePoint(Point("R")));
        // The value's case matters while the attribute name's does not; a point with no such
        // attribute gives 0.
        Assert.Equal(0, Module1.IsInterfacePoint(Point(InterfacePoint.Source().ToLowerInvariant())));
        Assert.Equal(0, Module1.IsInterfacePoint(Point(null)));
    }

    [Fact]
    public void CompareNoCaseOrdersNamesWithoutCase()
    {
        fixed (char* upper = "SINUSOID", lower = "sinusoid", alpha = "alpha", beta = "Beta")
        {
            Assert.Equal(0, Module1.CompareNoCase(upper, lower));
            // Ignoring case, alpha sorts before Beta, although in plain ordinal order 'B' (66)
            // sorts before 'a' (97).
            Assert.True(Module1.CompareNoCase(alpha, beta) < 0);
            Assert.True(Module1.CompareNoCase(beta, alpha) > 0);
            Assert.True(Module1.CompareNoCase(lower, beta) > 0);
        }
    }

    [Fact]
    public void RegisterApplicationIdentityRegistersTheModulesIdentity()
    {
        Module1.RegisterApplicationIdentity();
        Assert.Equal("YOUR-APPLICATION-ID", PISystems.ApplicationIdentity);
    }

    [Fact]
    public void ARootKeepsItsTargetThroughItsLife()
    {
        string[] first = { "sinusoid" };
        string[] second = { "cdt158" };
        y* root = (y*)Module1.@new(8);
        y* copy = (y*)Module1.@new(8);
        y* valued = (y*)Module1.@new(8);

        Module1.CreateStringArrayRoot(root);
        Assert.Null(Module1.GetStringArrayRoot(root));
        Module1.SetStringArrayRoot(root, first);
        Assert.Same(first, Module1.GetStringArrayRoot(root));
        Module1.CreateStringArrayRoot(valued, second);
        Assert.Same(second, Module1.GetStringArrayRoot(valued));

        Module1.CreateStringArrayRoot(copy, root);
        // Setting root again leaves copy on first, because copy took its own handle to the target
        // that root held at the time.
        Module1.SetStringArrayRoot(root, second);
        Assert.Same(first, Module1.GetStringArrayRoot(copy));
        Assert.Same(second, Module1.GetStringArrayRoot(root));

        // Delete with 0 returns the slot, zeroes its 8 bytes and leaves the memory for delete to
        // free; copy's handle is untouched.
        Assert.True(Module1.DeleteStringArrayRoot(root, 0) == root);
        Assert.Equal(0L, *(long*)root);
        Assert.Same(first, Module1.GetStringArrayRoot(copy));
        Module1.delete(root);
        Module1.DeleteStringArrayRoot(copy, 1);
        Module1.DeleteStringArrayRoot(valued, 1);
    }
}
