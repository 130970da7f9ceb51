/*
 * Helps work-order code add a user to an order's chat channel and build default order titles.
 * JoinToChannelAsync loads the order through the repository. Only when that order has a chat
 * channel does it pass a one-user list to the chat channel service. Both title builders stamp the
 * injected clock's current time as yyyyMMddHHmm. One appends a zero-padded sequence number; the
 * other builds a Chinese sentence from the creator's display name and the category name.
 */
using Jalrinix.WebChat.Chat;
using Jalrinix.WebChat.Users;
using Jalrinix.WorkOrder.Orders;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Timing;
using Volo.Abp.Users;

namespace Jalrinix.WorkOrder
{
    public class OrderHelper : ITransientDependency
    {
        protected Jalrinix.AbpExtensions.Users.Mapping.IUserMapper UserMapper { get; }
        protected IClock Clock { get; }

        private readonly IOrderRepository _orderRepository;
        private readonly IChatChannelAppService _chatChannelAppService;
        

        public OrderHelper(IOrderRepository orderRepository, IChatChannelAppService chatChannelAppService,IClock clock,
            Jalrinix.AbpExtensions.Users.Mapping.IUserMapper userMapper)
        {
            UserMapper = userMapper;
            _orderRepository = orderRepository;
            _chatChannelAppService = chatChannelAppService;
            Clock = clock;
        }

        public async Task JoinToChannelAsync(Guid orderId, Guid userId)
        {
            var order = await _orderRepository.GetAsync(orderId);
            // Orders without a chat channel are skipped silently, so for them the call does
            // nothing.
            if (order.ChatChannelId.HasValue)
            {
                var dto = new UserListDto();
                dto.UserIds.Add(userId);
                await _chatChannelAppService.JoinAsync(order.ChatChannelId.Value, dto);
            }
        }

        /// <summary>
        /// Builds a timestamp plus a five-digit sequence, e.g. count 41 at 14:05 on a day gives
        /// "...1405" + "00042"; values past 99999 grow longer rather than truncate.
        /// </summary>
        public string GenerateDefaultTitle(long count)
        {
            return $"{Clock.Now.ToString("yyyyMMddHHmm") + (count + 1).ToString().PadLeft(5, '0')}";
        }
        public async Task<string> GenerateDefaultTitle(Guid creator, string? categoryName = null)
        {
            try
            {
                var creatorUser = await UserMapper.MapByIdAsync(creator);
                // A null category name is replaced by the placeholder character 空 in both this
                // branch and the fallback.
                return $"【{Clock.Now.ToString("yyyyMMddHHmm")}】{creatorUser.GetUserDisplay()}发起{categoryName ?? "空"}类型的工单";
            }
            catch (Exception)
            {
                // This fallback has the same format without the creator display, so a failed user
                // lookup does not stop title creation.
                return $"【{Clock.Now.ToString("yyyyMMddHHmm")}】发起{categoryName ?? "空"}类型的工单";
            }
        }
    }
}
