/*
 * Extends the open routes view row with ContainerStatus, read from the column of that name and
 * converted to int with invariant culture.
 */
using System;

using Fensanix.Foundation.Data.DbClient;
using System.Globalization;
using Fensanix.Sbo.Garratec.Data.ViewObjects;

namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects
{
    public class NorvotorOpenRoutesView : PmxOpenRoutesView
    {
        #region PROPERTIES
        public int ContainerStatus
        {
            get { return Convert.ToInt32(this["ContainerStatus"], CultureInfo.InvariantCulture); }
        }
        #endregion
    }
}
