/*
 * Checks a weekly department-capacity table and a tree of phases before calculation, throwing on
 * the first problem found and turning it into an error code. ValidateConfiguration stores its
 * inputs in fields, takes the department count from the first weekday's list, then checks the
 * weekly table and walks the phase tree recursively. Every per-department list in phases and
 * products must match that count.
 */
using CapacPackage.Model;
using NLog;
using System;
using System.Linq;

namespace CapacPackage.Calculator;

internal class ConfigurationValidator
{
    // 当前正在处理的阶段
    private Phase _phase;
    // 日期容量信息
    private CapacDateInformation _dateInformation;
    // 部门数量
    private int _departmentCount;

    /// <summary>
    /// Returns (0, null) when all checks pass, or (1, message) after logging the message of
    /// whichever exception stopped validation.
    /// </summary>
    internal (int code, string message) ValidateConfiguration(CapacDateInformation dateInformation, Phase project)
    {
        try
        {
            // 检查输入参数
            if (dateInformation == null)
                throw new("CapacDateInformation is null!");
            if (project == null)
                throw new("Root phase (aka project) is null!");

            // 初始化成员变量
            _phase = project;
            _dateInformation = dateInformation;
            // Must run before both validations, because they compare list sizes against this
            // count; a first weekday list of 3 entries makes 3 the required size everywhere.
            _departmentCount = GetDepartmentCount();

            // 执行验证
            ValidateDateInformation();
            ValidateProjectStructure();
        }
        catch (Exception ex)
        {
            _logger.Error(ex.Message);
            return (1, ex.Message);
        }
        return (0, null);
    }

    private int GetDepartmentCount()
    {
        // 确保日期信息中的默认部门产能不为空
        if (_dateInformation.DefaultDepartmentCapacities == null || 
            !_dateInformation.DefaultDepartmentCapacities.Any())
            throw new("CapacDateInformation DefaultDepartmentCapacities paramater is null or empty!");

        // 部门数量等于默认部门产能列表中第一个周天的部门数量
        var departmentCount = _dateInformation.DefaultDepartmentCapacities.First().Count;

        // 确保部门数量不为零
        if (departmentCount == 0)
            throw new("Department count is 0!");

        return departmentCount;
    }

    private bool ValidateDateInformation()
    {
        // 确保默认部门产能不为空且没有空列表
        if (_dateInformation.DefaultDepartmentCapacities == null ||
            !_dateInformation.DefaultDepartmentCapacities.Any())
            throw new("CapacDateInformation DefaultDepartmentCapacities paramater is null or empty!");

        // 验证每周只有7天
        if (_dateInformation.DefaultDepartmentCapacities.Count != 7)
            throw new("Number of weekdays is not 7!");

        // 确保每天的部门数量与总部门数量相同
        foreach (var weekdayCapacities in _dateInformation.DefaultDepartmentCapacities)
        {
            if (weekdayCapacities.Count != _departmentCount)
                throw new("Department count mismatch in DefaultDepartmentCapacities!");
        }
        // Reaching here means exactly seven weekday lists of equal length; any failure throws
        // instead of returning false.
        return true;
    }

    private void ValidateProjectStructure()
    {
        ValidatePhase(_phase);
    }

    /// <summary>
    /// A phase may hold sub-phases or products but not both, and a phase with neither must carry a
    /// Weight.
    /// </summary>
    private void ValidatePhase(Phase phase)
    {
        // 确保阶段不为空且没有空的子阶段或产品列表
        if ((phase.Phases == null || !phase.Phases.Any()) &&
            (phase.Products == null || !phase.Products.Any()) &&
            phase.Weight == null)
            throw new("Empty phase has no Weight information!");

        // 阶段不应同时具有子阶段和产品
        if (phase.Phases != null && phase.Phases.Any() &&
            phase.Products != null && phase.Products.Any())
            throw new("One of the phases contains products and phases!");

        // A non-null Products collection, even an empty one, marks the phase as bottom level, so
        // Weight is required here too.
        if (phase.Products != null)
        {
            // 验证子阶段的重量
            if (phase.Weight == null)
                throw new("Bottom level phase weight should not be null. Phase id " + phase.Id);

            // 验证子阶段的已完成重量
            if (phase.FinishedWeights != null && phase.FinishedWeights.Any())
            {
                // Finished weights are given per department, so the list length must equal the
                // department count.
                if (phase.FinishedWeights.Count != _departmentCount)
                    throw new("Finished weight list size error in phase (id " + phase.Id + ")");
                // No finished weight may exceed the phase Weight; with Weight 10, finished weights
                // [4, 12] throw on 12.
                foreach (var weight in phase.FinishedWeights)
                    if (phase.Weight < weight)
                        throw new("Finished weight is too big in phase (id " + phase.Id + ")");
            }

            // 验证子阶段的外包重量
            if (phase.OutsourcedWeights != null && phase.OutsourcedWeights.Any())
            {
                // Deadlines are only required when some weight is outsourced.
                if (phase.OutsourceDeadlines == null)
                    throw new("Outsource deadline missing for phase " + phase.Id);
                if (phase.OutsourcedWeights.Count != _departmentCount)
                    throw new("Outsourced weight list size error in phase (id " + phase.Id + ")");
            }

            // 检查子阶段中是否含有产品
            ValidateProducts(phase);
        }

        // 递归验证子阶段
        if (phase.Phases != null)
        {
            foreach (var subPhase in phase.Phases)
            {
                // Recursion depth follows the depth of the phase tree.
                ValidatePhase(subPhase.Value);
            }
        }
    }

    private void ValidateProducts(Phase phase)
    {
        // 确保阶段的产品列表不为空
        if (phase.Products == null)
            throw new("Phase Products parameter is null!");

        // A missing HoursPerTonInDepartments list or a wrong count throws, while a default
        // Deadline only logs a warning and lets validation continue.
        foreach (var product in phase.Products.Values)
        {
            // 确保产品的部门小时配置不为空且与部门数量相同
            if (product.HoursPerTonInDepartments == null)
                throw new("Product HoursPerTonInDepartments is null! Product id: " + product.Id);
            if (product.HoursPerTonInDepartments.Count != _departmentCount)
                throw new("Product HoursPerTonInDepartments count is not equal to the department count! Product id: " + product.Id);

            // 检查产品的交付日期是否已设置
            if (product.Deadline == DateTime.MinValue)
                _logger.Warn("Product deadline is not set. It may lead to exception if the material and design availability dates are not set! Product id: " + product.Id);
        }
    }

    /// <summary>
    /// Shared logger for the error and warning messages above.
    /// </summary>
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
}
