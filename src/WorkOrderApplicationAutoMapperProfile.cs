/*
 * Registers the AutoMapper mappings between work-order domain types and their DTOs and change
 * event. Every map is validated against the destination's members (MemberList.Destination). A
 * destination property with no matching source must therefore be ignored explicitly, or
 * configuration validation fails. Ignored members keep their default values after mapping, so
 * calling code has to fill them, for example user names, tags, processes and logs. WithUserId and
 * its DTO are the only pair mapped in both directions.
 */
using AutoMapper;
using Jalrinix.WorkOrder.Categories;
using Jalrinix.WorkOrder.Orders;
using Jalrinix.WorkOrder.Processing;
using Jalrinix.WorkOrder.Users;

namespace Jalrinix.WorkOrder;

public class WorkOrderApplicationAutoMapperProfile : Profile
{
    public WorkOrderApplicationAutoMapperProfile()
    {

        // Mapping from the DTO ignores UserName and OrganizationUnitDisplay, so incoming DTOs
        // never set those display values on the entity.
        CreateMap<WithUserIdDto, WithUserId>(MemberList.Destination)
            .ForMember(x=>x.UserName,x=>x.Ignore())
            .ForMember(x=>x.OrganizationUnitDisplay,x=>x.Ignore());

        // The reverse direction maps every destination member by name, so each WithUserIdDto
        // member needs a same-named WithUserId member.
        CreateMap<WithUserId, WithUserIdDto>(MemberList.Destination);

        CreateMap<Category, OrderCategoryDto>(MemberList.Destination)
            .ForMember(x=>x.FormCount,x=>x.Ignore())
            .ForMember(x=>x.DefaultFormId,x=>x.Ignore());

        // Tags is ignored on the destination and also excluded from source validation, so neither
        // side of the Tags pair is mapped.
        CreateMap<Order, WorkOrderDto>(MemberList.Destination)
            .ForMember(x=>x.Tags,x=>x.Ignore())
            .ForSourceMember(x=>x.Tags,x=>x.DoNotValidate())
            .ForMember(x=>x.FileTokens, x=>x.Ignore())
            .ForMember(x=>x.DutyUsers, x=>x.Ignore())
            .ForMember(x=>x.DutyWithUsers, x=>x.Ignore())
            .ForMember(x => x.CopyToUsers, x => x.Ignore())
            .ForMember(x=>x.Processes,x=>x.Ignore())
            .ForMember(x=>x.OrderLogs,x=>x.Ignore())
            .ForMember(x=>x.Creator,x=>x.Ignore())
            .ForMember(x=>x.DutyOrganizationUnitDisplay,x=>x.Ignore());

        CreateMap<OrderCompleteTodo, OrderCompleteTodoDto>(MemberList.Destination);

        CreateMap<OrderTodo, OrderTodoDto>(MemberList.Destination);
        CreateMap<OrderExtraForm, OrderExtraFormDto>(MemberList.Destination);

        CreateMap<OrderProcess, OrderProcessDto>(MemberList.Destination)
            .ForMember(x=>x.CurrentProcessorName,x=>x.Ignore())
            .ForMember(x=>x.CurrentProcessorOrganizationUnitDisplay,x=>x.Ignore())
            .ForMember(x => x.Transforms, x => x.Ignore());

        CreateMap<OrderProcessExtraForm, OrderProcessExtraFormDto>(MemberList.Destination);

        CreateMap<OrderProcessRecord, ProcessOrderRecordDto>(MemberList.Destination)
            .ForMember(x=>x.ProcessType,x=>x.Ignore())
            .ForMember(x=>x.Tags,x=>x.Ignore())
            .ForMember(x => x.CompleteTodos, x => x.Ignore())
            .ForMember(x=>x.SpareParts,x=> x.Ignore());

        CreateMap<OrderTransformation, OrderTransformDto>(MemberList.Destination)
            .ForMember(x=>x.Records,x=> x.Ignore());

        // The source tree's flags are set by the caller after mapping.
        CreateMap<Order, SourceDto>(MemberList.Destination)
            .ForMember(x => x.OrderId, x => x.MapFrom(o => o.Id))
            .ForMember(x => x.OrderNumber, x => x.MapFrom(o => o.Code))
            .ForMember(x => x.IsSource, x => x.Ignore())
            .ForMember(x => x.IsCanCreateOrder, x => x.Ignore());
        // Child entries map to the same SourceDto fields as Order, taking OrderId from Id and
        // OrderNumber from Code, so both sources produce identical results.
        CreateMap<Extensions.ChildObjDto<System.Guid>, SourceDto>(MemberList.Destination)
            .ForMember(x => x.OrderId, x => x.MapFrom(o => o.Id))
            .ForMember(x => x.OrderNumber, x => x.MapFrom(o => o.Code))
            .ForMember(x => x.IsSource, x => x.Ignore())
            .ForMember(x => x.IsCanCreateOrder, x => x.Ignore());

        CreateMap<OrderLog, OrderLogDto>(MemberList.Destination)
            .ForMember(x=>x.OperatorUser,x=>x.Ignore());

        CreateMap<OrderKnowledgeAttachment, OrderKnowledgeAttachmentDto>(MemberList.Destination);

        CreateMap<OrderSparePart, OrderSparePartDto>(MemberList.Destination);

        CreateMap<ReturnVisits.ReturnVisit, ReturnVisitDto>(MemberList.Destination);

        // The change event ignores CurrentHandlers, so that member carries its default unless it
        // is set after mapping.
        CreateMap<Order, OrderChangedEto>(MemberList.Destination)
            .ForMember(x=>x.CurrentHandlers,x=>x.Ignore());
    }
}
