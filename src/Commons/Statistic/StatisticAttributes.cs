/*
 * Property attributes for the JSON output. DataClass's resolver reads only Name, renaming the
 * property to it, so the choice of subclass, GroupBy and Max's Type do not change serialisation
 * there.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Statistic.Attribute
{
    public enum StatisticsAttrTypeEnum
    {
        Value,
        DataType
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class GroupByAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public abstract class StatisticAttribute : System.Attribute
    {
        protected StatisticAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class MeanAttribute : StatisticAttribute
    {
        public MeanAttribute(string name) : base(name)
        {
        }
    }

    public class MaxAttribute : StatisticAttribute
    {
        public MaxAttribute(string name, StatisticsAttrTypeEnum type) : base(name)
        {
            Type = type;
        }

        /// <summary>
        /// Either Value or DataType.
        /// </summary>
        public StatisticsAttrTypeEnum Type { get; }
    }

    public class SampleCountAttribute : StatisticAttribute
    {
        public SampleCountAttribute(string name) : base(name)
        {
        }
    }

    public class SampleListAttribute : StatisticAttribute
    {
        public SampleListAttribute(string name) : base(name)
        {
        }
    }
}
