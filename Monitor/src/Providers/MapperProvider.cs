/*
 * Builds the AutoMapper instance that turns CardStateModel objects received from the service into
 * Monitor's CardModel. The card reader service uses it for single cards and, through AutoMapper's
 * collection support, for whole received lists.
 */
using AutoMapper;
using Monitor.Models;
using Tacho.CardReader.Shared;
using CardModel = Monitor.Models.CardModel;

namespace Monitor.Providers
{
    public class MapperProvider
    {
        public IMapper CreateMapper()
        {
            var mapperConfiguration = new MapperConfiguration(cfg =>
                                                              {
                                                                  // Only the six listed members are copied from the
                                                                  // service; every other CardModel member, such as
                                                                  // ShowNotification, is ignored and keeps its
                                                                  // default.
                                                                  cfg.CreateMap<CardStateModel, CardModel>()
                                                                     .ForMember(dest => dest.Id, src => src.MapFrom(x => x.Id))
                                                                     .ForMember(dest => dest.Guid, src => src.MapFrom(x => x.Guid))
                                                                     .ForMember(dest => dest.Name, src => src.MapFrom(x => x.Name))
                                                                     .ForMember(dest => dest.State, src => src.MapFrom(x => x.State))
                                                                     .ForMember(dest => dest.Imei, src => src.MapFrom(x => x.Imei))
                                                                     .ForMember(dest => dest.ModifiedAt, src => src.MapFrom(x => x.ModifiedAt))
                                                                     .ForAllOtherMembers(allOther => allOther.Ignore());
                                                              });

            // Validation throws here if a listed member cannot be mapped, so a mismatch surfaces
            // when the mapper is created at startup rather than on the first message.
            mapperConfiguration.AssertConfigurationIsValid();
            return mapperConfiguration.CreateMapper();
        }
    }
}
