namespace Sollanex.Api.Modules.Templates;
