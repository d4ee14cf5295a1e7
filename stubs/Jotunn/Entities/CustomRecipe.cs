// Stand-in for Jotunn's custom recipe: a game Recipe, given ready-made or made from a RecipeConfig
// when items are registered (its item, station and requirements resolved against ObjectDB then).
namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        private readonly Configs.RecipeConfig _config;

        public Recipe Recipe { get; private set; }

        public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences)
        {
            Recipe = recipe;
        }

        public CustomRecipe(Configs.RecipeConfig recipeConfig)
        {
            _config = recipeConfig;
        }

        /// <summary>The recipe to put into ObjectDB; one made from a config is made now, with the items registered.</summary>
        internal Recipe Resolve()
        {
            if (Recipe == null && _config != null) Recipe = _config.GetRecipe();
            return Recipe;
        }
    }
}
