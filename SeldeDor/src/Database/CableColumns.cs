/*
 * Gives names to column positions in cable family rows and cable variant rows, so a row can be
 * indexed by name; variants carry a FamilyId column.
 */
using System;
using System.Linq;
using SeldeDor.Models;

namespace SeldeDor.Db
{
    // indexed from 0
    public enum CableFamilyColumn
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
    
        /// <summary>
        /// VoltageV is column 9, directly after MinCc.
        /// </summary>
        VoltageV
    };

    // indexed from 0
    public enum CableVariantColumn
    {
        PrimaryKeyId,
        FamilyId,
        ProductCode,
        DescriptionGer,
        DescriptionEng,
        ArticleId,
        CableLengthM,
        Resistance,
        ActivePower
    };
}
