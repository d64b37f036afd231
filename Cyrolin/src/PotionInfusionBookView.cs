/*
 * Shows every infusion recipe as a square card in a grid, paged with previous and next buttons.
 * Refresh rebuilds the cards from the database using the current knowledge. Select and OpenAt mark
 * one card and move to its page, and SetPanelScale sets the card size. All of these end in Layout,
 * which hides every card outside the current page.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

public sealed class PotionInfusionBookView {
    private readonly VisualElement root, grid;
    private readonly Action<PotionInfusionRecipe> choose;
    private readonly Button previous, next;
    private PotionInfusionData knowledge;
    private int selected, flash, page;
    private float touch = 56f;
    /// <summary>
    /// Starting at int.MaxValue keeps every card on one page until a width or scale is known.
    /// </summary>
    private int pageSize = int.MaxValue;
    public PotionInfusionBookView(VisualElement root,Action<PotionInfusionRecipe> choose){
        this.root=root;this.choose=choose;
        grid=root.Q("recipe-grid");previous=root.Q<Button>("recipe-prev");next=root.Q<Button>("recipe-next");
        // The page can step out of range here; Layout clamps it.
        previous.clicked+=()=>{page--;Layout();};next.clicked+=()=>{page++;Layout();};
    }
    public void Refresh(PotionInfusionData data){knowledge=data;grid.Clear();foreach(var r in PotionInfusionRecipeDatabase.GetAllRecipes())AddCard(r);previous.tooltip=ArmoryLocalizationHelper.LocalizeWithFallback("ui.previous","Previous");next.tooltip=ArmoryLocalizationHelper.LocalizeWithFallback("ui.next","Next");Layout();}
    public void Select(int recipeId){selected=recipeId;ShowSelected();}
    /// <summary>
    /// Before the panel is measured, page size comes from a fixed viewport of 1430. With touch 56
    /// each card takes 62, so up to 23 recipes fit on one page. With 30 recipes the two arrow slots
    /// are reserved, giving floor(1310/62) = 21 per page.
    /// </summary>
    public void SetPanelScale(float scale){touch=Mathf.Max(56f,UiScale.TouchFloor(scale));const float viewport=1430f;int count=PotionInfusionRecipeDatabase.GetAllRecipes().Count;pageSize=count*(touch+6f)<=viewport?count:Mathf.Max(1,Mathf.FloorToInt((viewport-2f*touch-8f)/(touch+6f)));ShowSelected();}
    private void ShowSelected(){ResolvePageSize();for(int i=0;i<grid.childCount;i++){bool on=grid[i].userData is int id&&id==selected;grid[i].EnableInClassList("selected",on);if(on)page=i/pageSize;}Layout();}
    /// <summary>
    /// A measured parent width replaces that estimate. A NaN or near-zero width, or an empty grid,
    /// keeps the previous value.
    /// </summary>
    private void ResolvePageSize(){float viewport=float.IsNaN(grid.parent?.resolvedStyle.width??float.NaN)?float.NaN:grid.parent.resolvedStyle.width;if(!float.IsNaN(viewport)&&viewport>1f&&grid.childCount>0){float inner=viewport-8f;pageSize=grid.childCount*(touch+6f)<=inner?grid.childCount:Mathf.Max(1,Mathf.FloorToInt((viewport-2f*touch-8f)/(touch+6f)));}pageSize=Mathf.Max(1,pageSize);}
    /// <summary>
    /// Page count rounds up, so 30 cards at 21 per page make 2 pages, and the arrows show only when
    /// there is more than one page.
    /// </summary>
    private void Layout(){ResolvePageSize();int pages=grid.childCount==0?1:(grid.childCount-1)/pageSize+1;page=Mathf.Clamp(page,0,pages-1);previous.style.display=next.style.display=pages>1?DisplayStyle.Flex:DisplayStyle.None;previous.style.minHeight=next.style.minHeight=touch;next.style.width=previous.style.width=touch;previous.SetEnabled(page>0);next.SetEnabled(page+1<pages);for(int i=0;i<grid.childCount;i++){VisualElement card=grid[i];card.style.display=i/pageSize==page?DisplayStyle.Flex:DisplayStyle.None;card.style.height=card.style.width=touch;}}
    /// <summary>
    /// Refresh runs before Select so the rebuilt card already has the flash class, which is removed
    /// after 1800 ms.
    /// </summary>
    public void OpenAt(int recipeId,bool learned){if(PotionInfusionRecipeDatabase.GetRecipeById(recipeId)==null)return;flash=learned?recipeId:0;Refresh(knowledge);Select(recipeId);if(learned)root.schedule.Execute(()=>{flash=0;grid.Q("recipe-"+recipeId)?.RemoveFromClassList("recipe-flash");}).StartingIn(1800);}
    /// <summary>
    /// Exactly one of learned, partial or locked is set. userData holds the ID that ShowSelected
    /// matches, and the ring ignores picking so clicks reach the card.
    /// </summary>
    private void AddCard(PotionInfusionRecipe recipe){bool done=PotionInfusionPresentation.Known(knowledge,recipe);bool part=!done&&PotionInfusionPresentation.Parts(knowledge,recipe)>0;VisualElement card=PotionInfusionPresentation.Button(grid,"","recipe-"+recipe.ID,()=>choose(recipe));card.userData=recipe.ID;card.AddToClassList("recipe-card");card.EnableInClassList("learned",done);card.EnableInClassList("partial",part);card.EnableInClassList("locked",!done&&!part);card.EnableInClassList("selected",selected==recipe.ID);card.EnableInClassList("recipe-flash",flash==recipe.ID);PotionInfusionPresentation.Icon(card,PotionInfusionPresentation.Emblem(knowledge,recipe));var ring=new PotionInfusionPresentation.FragmentRing(knowledge,recipe,3f){pickingMode=PickingMode.Ignore};ring.AddToClassList("infusion-mini-ring");card.Add(ring);card.tooltip=PotionInfusionPresentation.DisplayName(knowledge,recipe)+" · "+PotionInfusionPresentation.Status(knowledge,recipe);}
}
