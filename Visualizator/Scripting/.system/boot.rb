# Boot script: run once at start, in the scope that every script shares
# (engine, scene, importer, exporter, logger, sharpeye_root).

# Run after each script: finishes the models the script made, refreshing every model marked as changed.
def finalize_models
  scene.RefreshUpdatedModels
end

# Called on every model selection. The property controls are already made in C#;
# a script may add its own controls for the model to the panel here.
class UiMaker
  def generate_controls(model, panel)
  end
end
