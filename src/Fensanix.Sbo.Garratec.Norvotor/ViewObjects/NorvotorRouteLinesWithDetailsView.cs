/*
 * Extends the route-lines-with-details view row with the same text accessors as the
 * picklists-and-proposals-without-route view, plus PickPackRemarks. Each property reads the column
 * of the same name through the base indexer and converts it with invariant culture, so values keep
 * one format whatever the machine locale.
 */
using System;

using Fensanix.Foundation.Data.DbClient;
using System.Globalization;
using Fensanix.Sbo.Garratec.Data.ViewObjects;

namespace Fensanix.Sbo.Garratec.Norvotor.ViewObjects
{
    public class NorvotorRouteLinesWithDetailsView : PmxRouteLinesWithDetailsView
    {
        public string OrderedQtySalesOrder
        {
            get { return Convert.ToString(this["OrderedQtySalesOrder"], CultureInfo.InvariantCulture); }
        }
        public string OrderedQtyPicklistProposal
        {
            get { return Convert.ToString(this["OrderedQtyPicklistProposal"], CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Weights and quantities come back as strings, so parsing them back into numbers needs
        /// invariant culture as well, because a value like 1.25 is written with a dot.
        /// </summary>
        public string OrderedWeightSalesOrder
        {
            get { return Convert.ToString(this["OrderedWeightSalesOrder"], CultureInfo.InvariantCulture); }
        }
        public string OrderedWeightPicklistProposal
        {
            get { return Convert.ToString(this["OrderedWeightPicklistProposal"], CultureInfo.InvariantCulture); }
        }
        public string DeliveryDate
        {
            get { return Convert.ToString(this["DeliveryDate"], CultureInfo.InvariantCulture); }
        }

        public string ShippingType
        {
            get { return Convert.ToString(this["ShippingType"], CultureInfo.InvariantCulture); }
        }
        public string PickListType
        {
            get { return Convert.ToString(this["PickListType"], CultureInfo.InvariantCulture); }
        }
        public string SalesPerson
        {
            get { return Convert.ToString(this["SalesPerson"], CultureInfo.InvariantCulture); }
        }

        public string TotalFreight
        {
            get { return Convert.ToString(this["TotalFreight"], CultureInfo.InvariantCulture); }
        }

        public string AllocatedFreight
        {
            get { return Convert.ToString(this["AllocatedFreight"], CultureInfo.InvariantCulture); }
        }

        public string Approved
        {
            get { return Convert.ToString(this["Approved"], CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Remarks are free text, so the conversion matters only when the column holds a value that
        /// is not a string.
        /// </summary>
        public string PickPackRemarks
        {
            get { return Convert.ToString(this["PickPackRemarks"], CultureInfo.InvariantCulture); }
        }

        public string CustomerPO
        {
            get { return Convert.ToString(this["CustomerPO"], CultureInfo.InvariantCulture); }
        }

    }
}
