/*
 * Names the kinds of CAD request and where a request is aimed; Unknown comes first in each, so an
 * unset value means Unknown.
 */
namespace Browser.Classes {

    enum CadRequestType {
        Unknown,
        SetUnits,
        ModifyAttribute,
        NewAttribute,
        DeleteAttribute,
        UpdateAttributeFolders,
        RemoveAllAttributes,
        UpdateAllAttributes,
        SelectionChanged,
        ElementChanged,
        LoadUrl,
        Reload
    }

    enum CadRequestTarget {
        Unknown,
        JavaScript,
        Browser
    }
}
