/*
 * Kinds and languages of exported units, plus CPU families. Each unit enum's value 0 marks failed
 * recognition.
 */
namespace GenericUnits
{
    public enum UnitType
    {
        ErrorInUnitTypeRecognition, DB, FC, FB, OB, DataType, TAG, ZAP13
    }

    public enum UnitLanguage
    {
        ErrorInUnitLanguageRecognition, STL_FB, DB, SCL, UNDEFINED, STL, FBD, LAD, CFC, VISU, GRAPH, HiGraph, ZAP13, XML, TYPE
    }

    public enum CPUType
    {
        S7, M7
    }
}
