/*
 * Stand-in for Office core (office.dll, namespace Microsoft.Office.Core), the host's shared
 * Office library, which no package registry serves and which runs only inside Office on Windows.
 * It holds only the ribbon interfaces and the enums the add-in uses.
 */
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>The ribbon handed to the customUI onLoad callback.</summary>
    public interface IRibbonUI
    {
    }

    /// <summary>The control handed to a ribbon button callback.</summary>
    public interface IRibbonControl
    {
    }

    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft,
        msoCTPDockPositionTop,
        msoCTPDockPositionRight,
        msoCTPDockPositionBottom,
        msoCTPDockPositionFloating
    }

    public enum MsoTextOrientation
    {
        msoTextOrientationHorizontal,
        msoTextOrientationVertical
    }

    public enum MsoAutoShapeType
    {
        msoShapeRectangle,
        msoShapeRoundedRectangle,
        msoShapeOval,
        msoShapeRightArrow,
        msoShapeLeftArrow,
        msoShapeUpArrow,
        msoShapeDownArrow,
        msoShapeLeftRightArrow,
        msoShapeHeart,
        msoShape5pointStar,
        msoShapeRoundedRectangularCallout,
        msoShapeCube,
        msoShapeDiamond,
        msoShapeHexagon,
        msoShapePentagon,
        msoShapeOctagon,
        msoShapeSun,
        msoShapeMoon,
        msoShapeCloud,
        msoShapeLightningBolt,
        msoShapeSmileyFace
    }
}
