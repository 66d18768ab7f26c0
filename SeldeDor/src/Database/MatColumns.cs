/*
 * Gives names to column positions in mat family and variant rows. Compared with the cable layouts,
 * mat families add mat thickness, cable length per mat meter and width, and variants add
 * MatLengthM.
 */
using System;
using System.Linq;
using SeldeDor.Models;

namespace SeldeDor.Db
{
    // indexed from 0
    public enum MatFamilyColumn
    {
        PrimaryKeyId,
        ProductCode,
        DescriptionGer,
        DescriptionEng,
        Type,
        ApplicationType,
        ColdCableLengthM,
        CableThicknessMm,
        MinCc,
        MatThicknessMm,
        CableLengthPerMatMeterM,
        MatWidthMm,
        /// <summary>
        /// VoltageV is column 12, after the mat-specific columns.
        /// </summary>
        VoltageV
    };

    // indexed from 0
    public enum MatVariantColumn
    {
        PrimaryKeyId,
        FamilyId,
        ProductCode,
        DescriptionGer,
        DescriptionEng,
        ArticleId,
        MatLengthM,
        CableLengthM,
        Resistance,
        ActivePower
    };
}
