using NorlaRix.Core.Models;

namespace NorlaRix.Core.Stacks.Python;

/// <summary>
/// The words Python classifies by. A parse extracts only what was written — Django and DRF
/// describe a view class's job through the class the developer subclasses, so the job is a
/// seed here and the shape-level derivation carries it through the chain. Keys are written
/// spellings, the vocabulary keying model.
/// </summary>
internal static class PythonRoleCatalog
{
    /// <summary>Framework base class → role. The seed set shared with the derivation walk.</summary>
    public static readonly IReadOnlyDictionary<string, SymbolRole> BaseRoles =
        new Dictionary<string, SymbolRole>(StringComparer.Ordinal)
        {
            // Controller — the class that answers a request: CBVs, ViewSets, API views, admin.
            ["View"] = SymbolRole.Controller, ["TemplateView"] = SymbolRole.Controller,
            ["RedirectView"] = SymbolRole.Controller, ["ListView"] = SymbolRole.Controller,
            ["DetailView"] = SymbolRole.Controller, ["FormView"] = SymbolRole.Controller,
            ["CreateView"] = SymbolRole.Controller, ["UpdateView"] = SymbolRole.Controller,
            ["DeleteView"] = SymbolRole.Controller, ["APIView"] = SymbolRole.Controller,
            ["GenericAPIView"] = SymbolRole.Controller, ["ViewSet"] = SymbolRole.Controller,
            ["GenericViewSet"] = SymbolRole.Controller, ["ModelViewSet"] = SymbolRole.Controller,
            ["ReadOnlyModelViewSet"] = SymbolRole.Controller, ["ListAPIView"] = SymbolRole.Controller,
            ["CreateAPIView"] = SymbolRole.Controller, ["RetrieveAPIView"] = SymbolRole.Controller,
            ["UpdateAPIView"] = SymbolRole.Controller, ["DestroyAPIView"] = SymbolRole.Controller,
            ["ListCreateAPIView"] = SymbolRole.Controller,
            ["RetrieveUpdateAPIView"] = SymbolRole.Controller,
            ["RetrieveDestroyAPIView"] = SymbolRole.Controller,
            ["RetrieveUpdateDestroyAPIView"] = SymbolRole.Controller,
            ["Resource"] = SymbolRole.Controller, ["MethodView"] = SymbolRole.Controller,
            ["ModelAdmin"] = SymbolRole.Controller, ["StackedInline"] = SymbolRole.Controller,
            ["TabularInline"] = SymbolRole.Controller,
            ["GenericStackedInline"] = SymbolRole.Controller,
            ["GenericTabularInline"] = SymbolRole.Controller,
            ["UserAdmin"] = SymbolRole.Controller, ["GroupAdmin"] = SymbolRole.Controller,
            ["RequestHandler"] = SymbolRole.Controller, ["WebSocketHandler"] = SymbolRole.Controller,
            ["HTTPMethodView"] = SymbolRole.Controller, ["HTTPEndpoint"] = SymbolRole.Controller,
            ["Controller"] = SymbolRole.Controller,

            // Entity — a class that IS a stored record.
            ["Model"] = SymbolRole.Entity, ["DeclarativeBase"] = SymbolRole.Entity,
            ["AbstractUser"] = SymbolRole.Entity, ["AbstractBaseUser"] = SymbolRole.Entity,
            ["PermissionsMixin"] = SymbolRole.Entity,

            // Service — a class that gets a job done.
            ["Serializer"] = SymbolRole.Service, ["ModelSerializer"] = SymbolRole.Service,
            ["HyperlinkedModelSerializer"] = SymbolRole.Service, ["ListSerializer"] = SymbolRole.Service,
            ["Schema"] = SymbolRole.Service, ["SQLAlchemySchema"] = SymbolRole.Service,
            ["SQLAlchemyAutoSchema"] = SymbolRole.Service,
            ["Form"] = SymbolRole.Service, ["ModelForm"] = SymbolRole.Service,
            ["BaseForm"] = SymbolRole.Service, ["BaseModelForm"] = SymbolRole.Service,
            ["FlaskForm"] = SymbolRole.Service,
            ["UserCreationForm"] = SymbolRole.Service, ["UserChangeForm"] = SymbolRole.Service,
            ["BaseUserCreationForm"] = SymbolRole.Service, ["AuthenticationForm"] = SymbolRole.Service,
            ["PasswordChangeForm"] = SymbolRole.Service, ["PasswordResetForm"] = SymbolRole.Service,
            ["SetPasswordForm"] = SymbolRole.Service,

            // Repository — a class that fetches records.
            ["Manager"] = SymbolRole.Repository, ["BaseManager"] = SymbolRole.Repository,
            ["BaseUserManager"] = SymbolRole.Repository, ["QuerySet"] = SymbolRole.Repository,

            // Middleware — a class that handles a request.
            ["MiddlewareMixin"] = SymbolRole.Middleware, ["BasePermission"] = SymbolRole.Middleware,
            ["BaseAuthentication"] = SymbolRole.Middleware, ["BaseThrottle"] = SymbolRole.Middleware,

            // Helper — a class that shapes a response.
            ["BaseRenderer"] = SymbolRole.Helper, ["JSONRenderer"] = SymbolRole.Helper,
            ["BaseParser"] = SymbolRole.Helper,
        };
}
